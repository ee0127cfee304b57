/*
 * Scans the given addresses over SNMP and keeps devices that look like printers or match the
 * driver catalog, sorted by address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
namespace PrinterSetup {
internal static class PrinterDiscovery {
    public static List<DeviceInfo> Scan(List<IPAddress> targets, Catalog catalog){
        if(targets.Count==0)throw new Exception("검색 대역을 확인해 주세요.");
        var found=Snmp.Scan(targets,Settings.SnmpCommunity,2500,2).Values;
        return Filter(found,catalog);
    }
    internal static List<DeviceInfo> Filter(IEnumerable<DeviceInfo> found,Catalog catalog){
        return found.Where(x=>Snmp.LooksLikePrinter(x)||(catalog!=null&&x.Combined.Trim().Length>0&&catalog.Match(x)!=null)).OrderBy(x=>IpKey(x.Ip)).ToList();
    }
    /// <summary>
    /// Packs the four IPv4 octets into one number, so ".9" sorts before ".10". Unparseable or
    /// non-IPv4 addresses sort last.
    /// </summary>
    private static long IpKey(string ip){IPAddress a;if(!IPAddress.TryParse(ip,out a))return long.MaxValue;var b=a.GetAddressBytes();if(b.Length!=4)return long.MaxValue;return ((long)b[0]<<24)|((long)b[1]<<16)|((long)b[2]<<8)|b[3];}
}
}
