/*
 * Helpers for filtering a printer list by search text and for building the command that opens a
 * printer's queue or preferences window.
 */
using System;
using System.Diagnostics;
using System.IO;
namespace PrinterSetup {
internal static class PrinterTools {
    /// <summary>
    /// An empty query matches everything. Name and driver are compared with culture-aware case
    /// folding, and the connection ordinally.
    /// </summary>
    internal static bool Matches(string name,string driver,string connection,string query){query=(query??"").Trim();return query.Length==0||(name??"").IndexOf(query,StringComparison.CurrentCultureIgnoreCase)>=0||(driver??"").IndexOf(query,StringComparison.CurrentCultureIgnoreCase)>=0||(connection??"").IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0;}
    /// <summary>
    /// The name is wrapped in quotes on the command line, so names containing quotes, line breaks
    /// or NUL are refused.
    /// </summary>
    internal static ProcessStartInfo Window(string name,bool preferences){if(String.IsNullOrWhiteSpace(name)||name.IndexOfAny(new char[]{'"','\r','\n','\0'})>=0)throw new ArgumentException("프린터 이름을 확인하세요.");return new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"rundll32.exe"),"printui.dll,PrintUIEntry "+(preferences?"/e":"/o")+" /n \""+name+"\""){UseShellExecute=false};}
}
}
