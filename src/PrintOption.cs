/*
 * Describes one printer to install, plus the name and port derived for each option. Every color
 * and duplex combination gets its own port, so ColorSet with Color false and Duplex 2 ends in
 * "_Mono_DuplexLong".
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace PrinterSetup {
internal class PrintOption { public string Label;public bool ColorSet;public bool Color;public short Duplex;public bool IsDefault; }
internal class PrinterJob {
    public string Ip;public string BaseName;public DriverEntry Driver;public bool Replace;public List<PrintOption> Options=new List<PrintOption>();
    /// <summary>
    /// With one option the base name is kept. Otherwise the label goes before a trailing IP tag:
    /// base "Office [X]" with Ip X and label "Color" gives "Office Color[X]".
    /// </summary>
    public string NameFor(PrintOption o){if(Options.Count<=1)return BaseName;string tag="["+Ip+"]";if(BaseName.EndsWith(tag))return BaseName.Substring(0,BaseName.Length-tag.Length).TrimEnd()+" "+o.Label+tag;return BaseName+" "+o.Label;}
    public string PortFor(PrintOption o){return "IP_"+Ip+(o.ColorSet?(o.Color?"_Color":"_Mono"):"_DefaultColor")+(o.Duplex==1?"_Simplex":o.Duplex==2?"_DuplexLong":o.Duplex==3?"_DuplexShort":"_DefaultSides");}
}
}
