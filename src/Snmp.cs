/*
 * Finds SNMP-speaking devices on the local IPv4 network and decides which of them look like
 * printers. Target lists come from LocalTargets (each interface's own subnet) or RangeTargets (a
 * typed three-octet prefix), or a single address through Query. Scan sends two SNMPv1 GET requests
 * per address from one UDP socket, and Drain gathers the replies into a dictionary keyed by the
 * responder's IP text. The request id tells which OID a reply answers: 1 for sysDescr and 2 for
 * hrDeviceDescr. LooksLikePrinter then judges the collected descriptions by their text.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace PrinterSetup {
    /// <summary>장치/프린터 자동 찾기용 SNMP 조회.
    /// 단일 UDP 소켓으로 SNMPv1(GET: sysDescr + hrDevice 모델명)을 대역 전체에 비동기 스캔한다.</summary>
    internal static class Snmp {
        /// <summary>
        /// Sent with request id 1; a text reply to it fills DeviceInfo.SysDescr.
        /// </summary>
        public const string OidSysDescr = "1.3.6.1.2.1.1.1.0";
        /// <summary>
        /// Sent with request id 2; a text reply to it fills DeviceInfo.HrDescr.
        /// </summary>
        public const string OidHrDeviceDescr = "1.3.6.1.2.1.25.3.2.1.3.1";

        // 프린터로 볼 만한 단어들(OID 하드코딩이 아닌 "모델명 텍스트"로 판정)
        static readonly string[] PrinterWords = { "SINDOH", "CANON", "KYOCERA", "FUJI", "XEROX",
            "HEWLETT", "HP ", "LASERJET", "PAGEWIDE", "SAMSUNG", "RICOH", "KONICA", "BIZHUB", "SHARP",
            "EPSON", "BROTHER", "LEXMARK", "TOSHIBA", "PRINTER", "PRINTING", "MFP", "IR-ADV", "IMAGERUNNER",
            "TASKALFA", "ECOSYS", "APEOS", "DOCUCENTRE", "DOCUPRINT", "신도리코" };

        /// <summary>
        /// Null is never a printer. The exact-name check runs on each description separately.
        /// Otherwise Combined is padded with spaces and upper-cased, so a word with a trailing
        /// space such as "HP " can still match at the very end of the text. The first contained
        /// word decides.
        /// </summary>
        public static bool LooksLikePrinter(DeviceInfo d) {
            if (d == null) return false;
            if (IsKnownOemPrinter(d.SysDescr) || IsKnownOemPrinter(d.HrDescr)) return true;
            var text = (" " + d.Combined + " ").ToUpperInvariant();
            foreach (var w in PrinterWords) if (text.Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// Whole-string, case-insensitive comparison after trimming; a null description becomes
        /// empty and so never matches.
        /// </summary>
        static bool IsKnownOemPrinter(string description) {
            return string.Equals((description ?? "").Trim(), "Generic 36BW-8",
                StringComparison.OrdinalIgnoreCase);
        }

        // ---------- SNMP 패킷 조립/파싱 ----------

        public static byte[] BuildGet(string community, int requestId, string oid) {
            // The request is built from the inside out. First the varbind of OID plus NULL value,
            // wrapped twice in SEQUENCE (varbind, then varbind-list). Then the 0xA0 GetRequest PDU
            // holding request id, error-status 0 and error-index 0. Last, the outer SEQUENCE with
            // version 0 (v1) and the community as an OCTET STRING.
            var varbind = Concat(EncOid(oid), new byte[] { 0x05, 0x00 });          // NULL 자리 (ASN.1 NULL 태그는 05)
            var vbl = Tlv(0x30, Tlv(0x30, varbind));
            var pdu = Tlv(0xA0, Concat(EncInt(requestId), EncInt(0), EncInt(0), vbl));
            return Tlv(0x30, Concat(EncInt(0), Tlv(0x04, Encoding.ASCII.GetBytes(community)), pdu));
        }

        static byte[] Concat(params byte[][] parts) {
            var l = new List<byte>();
            foreach (var p in parts) l.AddRange(p);
            return l.ToArray();
        }

        /// <summary>
        /// Lengths under 128 use the one-byte short form. Longer ones use the long form: 0x80 ORed
        /// with the count of big-endian length bytes, followed by those bytes. Example: 300 bytes
        /// of content gives 0x82 0x01 0x2C.
        /// </summary>
        static byte[] Tlv(byte tag, byte[] content) {
            var o = new List<byte> { tag };
            int len = content.Length;
            if (len < 128) { o.Add((byte)len); }
            else {
                var lb = new List<byte>();
                while (len > 0) { lb.Insert(0, (byte)(len & 0xFF)); len >>= 8; }
                o.Add((byte)(0x80 | lb.Count)); o.AddRange(lb);
            }
            o.AddRange(content);
            return o.ToArray();
        }

        /// <summary>
        /// Produces minimal big-endian bytes. The value is peeled off one byte at a time, so 0
        /// still yields a single 0x00. A leading 0x00 is added when the top bit is set, so the
        /// value reads as positive. Example: 200 gives 0x00 0xC8. Callers here pass 0, 1 and 2.
        /// </summary>
        static byte[] EncInt(int value) {
            var b = new List<byte>();
            uint v = (uint)value;
            do { b.Insert(0, (byte)(v & 0xFF)); v >>= 8; } while (v != 0);
            if ((b[0] & 0x80) != 0) b.Insert(0, 0);
            return Tlv(0x02, b.ToArray());
        }

        /// <summary>
        /// The first two arcs share one byte as first*40+second, so 1.3 gives 43. Every later arc
        /// is written in base 128, most significant group first, with 0x80 set on every byte except
        /// the last. Example: 311 gives 0x82 0x37.
        /// </summary>
        static byte[] EncOid(string oid) {
            var parts = oid.Split('.');
            var o = new List<byte>();
            o.Add((byte)(int.Parse(parts[0]) * 40 + int.Parse(parts[1])));
            for (int i = 2; i < parts.Length; i++) {
                uint n = uint.Parse(parts[i]);
                var tmp = new List<byte>();
                tmp.Insert(0, (byte)(n & 0x7F)); n >>= 7;
                while (n > 0) { tmp.Insert(0, (byte)((n & 0x7F) | 0x80)); n >>= 7; }
                o.AddRange(tmp);
            }
            return Tlv(0x06, o.ToArray());
        }

        /// <summary>
        /// Sign-extends from the first byte's top bit, then shifts in at most four bytes. Examples:
        /// 0xFF reads as -1, and 0x00 0xC8 reads as 200. Zero length reads as 0.
        /// </summary>
        static int ReadInt(byte[] d, int start, int len) {
            if (len == 0) return 0;
            int x = (d[start] & 0x80) != 0 ? -1 : 0;
            for (int i = 0; i < len && i < 4; i++) x = (x << 8) | d[start + i];
            return x;
        }

        /// <summary>SNMP 응답에서 요청 ID와 OCTET STRING 값을 뽑는다.</summary>
        public static bool TryParse(byte[] d, int n, out int requestId, out string value) {
            // Walks the reply with nested Ber readers, each bounded to its parent's content span.
            // It returns false only when the envelope up to error-index is not a well-formed
            // GetResponse. Past that point it returns true even when the value is missing or not
            // an OCTET STRING, leaving value null, so a device that answered still counts as
            // present. requestId is set as soon as it is read.
            requestId = -1; value = null;
            try {
                byte tag; int s, l;
                var outer = new Ber(d, 0, n);
                if (!outer.Next(out tag, out s, out l) || tag != 0x30) return false;
                var message = new Ber(d, s, s + l);
                if (!message.Next(out tag, out s, out l) || tag != 0x02) return false;     // version
                if (!message.Next(out tag, out s, out l) || tag != 0x04) return false;     // community
                if (!message.Next(out tag, out s, out l) || tag != 0xA2) return false;     // GetResponse PDU
                var pdu = new Ber(d, s, s + l);
                if (!pdu.Next(out tag, out s, out l) || tag != 0x02) return false;        // request-id
                requestId = ReadInt(d, s, l);
                if (!pdu.Next(out tag, out s, out l) || tag != 0x02) return false;        // error-status
                int err = ReadInt(d, s, l);
                if (!pdu.Next(out tag, out s, out l) || tag != 0x02) return false;        // error-index
                if (err != 0) return true;                                                // 에러여도 장비는 응답함
                if (!pdu.Next(out tag, out s, out l) || tag != 0x30) return true;          // varbind-list
                var vbl = new Ber(d, s, s + l);
                if (!vbl.Next(out tag, out s, out l) || tag != 0x30) return true;          // varbind
                var vb = new Ber(d, s, s + l);
                if (!vb.Next(out tag, out s, out l) || tag != 0x06) return true;           // oid
                if (!vb.Next(out tag, out s, out l)) return true;                          // value
                if (tag == 0x04) {
                    // Text is decoded as UTF-8 with NUL bytes dropped and line breaks turned into
                    // spaces, which keeps each description on one line.
                    value = Encoding.UTF8.GetString(d, s, l).Replace("\0", "").Replace("\r", " ").Replace("\n", " ").Trim();
                }
                return true;
            } catch { return false; }
        }

        /// <summary>연결되지 않은 UDP 소켓(WSAECONNRESET 무시 설정)을 만든다.</summary>
        static Socket NewSocket() {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // A failure of this control call is swallowed, so the socket is still usable where the
            // call is unsupported.
            try { s.IOControl(unchecked((int)0x9800000C), new byte[4], null); } catch { }  // SIO_UDP_CONNRESET
            // Port 0 lets the OS choose a free local port; every reply, from any sender, arrives
            // on this one socket.
            s.Bind(new IPEndPoint(IPAddress.Any, 0));
            return s;
        }

        /// <summary>단일 IP 조회(특정 IP 직접 입력 시 사용).</summary>
        public static DeviceInfo Query(string ip, string community) {
            IPAddress addr;
            // Unparsable text returns null without sending anything.
            if (!IPAddress.TryParse(ip, out addr)) return null;
            // Two rounds, each waiting 1500 ms after sending, so the call blocks for roughly three
            // seconds.
            var r = Scan(new List<IPAddress> { addr }, community, 1500, 2);
            DeviceInfo info;
            // Results are keyed by the responder's address text, so a reply that came from a
            // different address than the one asked is not returned.
            return r.TryGetValue(addr.ToString(), out info) ? info : null;
        }

        /// <summary>전체 대상에 SNMPv1 GET(sysDescr + hrDevice)를 비동기로 보내고 응답을 모은다.</summary>
        public static Dictionary<string, DeviceInfo> Scan(List<IPAddress> targets, string community,
                                                          int waitMs, int rounds) {
            // Each round resends both requests to every target, so a lost datagram gets another
            // chance; a host already recorded is simply updated again. The result has an entry for
            // every address whose reply parsed, even when both descriptions stayed null.
            var result = new Dictionary<string, DeviceInfo>();
            // Request ids are fixed at 1 and 2 because Drain uses them to choose the field a reply
            // fills.
            byte[] reqSys = BuildGet(community, 1, OidSysDescr);
            byte[] reqHr = BuildGet(community, 2, OidHrDeviceDescr);
            var buf = new byte[8192];
            using (var sock = NewSocket()) {
                // With rounds at 0 nothing is sent and the result stays empty.
                for (int round = 0; round < rounds; round++) {
                    int sent = 0;
                    foreach (var ip in targets) {
                        var ep = new IPEndPoint(ip, 161);
                        try { sock.SendTo(reqSys, ep); sock.SendTo(reqHr, ep); } catch (SocketException) { }
                        if (++sent % 32 == 0) Drain(sock, buf, result, 5);     // 큰 대역은 버퍼가 차지 않게 중간 배수
                    }
                    // After the last send of a round, the socket is drained in 100 ms polls until
                    // waitMs has passed.
                    var until = DateTime.Now.AddMilliseconds(waitMs);
                    while (DateTime.Now < until) Drain(sock, buf, result, 100);
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps reading while a datagram arrives within pollMs and returns once the socket stays
        /// idle that long. A receive error moves on to the next poll, and unparsable datagrams are
        /// dropped.
        /// </summary>
        static void Drain(Socket s, byte[] buf, Dictionary<string, DeviceInfo> result, int pollMs) {
            while (s.Poll(pollMs * 1000, SelectMode.SelectRead)) {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try { n = s.ReceiveFrom(buf, ref from); } catch (SocketException) { continue; }
                int reqId; string val;
                if (!TryParse(buf, n, out reqId, out val)) continue;
                string ipKey = ((IPEndPoint)from).Address.ToString();
                DeviceInfo info;
                // The entry is created before the null check, so a reply without a text value
                // still marks the host as present.
                if (!result.TryGetValue(ipKey, out info)) { info = new DeviceInfo { Ip = ipKey }; result[ipKey] = info; }
                if (val == null) continue;
                // Any other request id leaves the entry without a description.
                if (reqId == 1) info.SysDescr = val;
                else if (reqId == 2) info.HrDescr = val;
            }
        }

        /// <summary>로컬 활성 IPv4의 실제 네트워크(/22~/30)를 순회하는 목록.</summary>
        public static List<IPAddress> LocalTargets() {
            // Takes every IPv4 unicast address on interfaces that are up and are neither loopback
            // nor tunnel, skipping 127.x and 169.254.x. For each, it lists the host addresses of
            // its subnet, leaving out the network address, the broadcast address and the machine's
            // own address. The seen set removes duplicates when interfaces share a subnet.
            var targets = new List<IPAddress>();
            var seen = new HashSet<uint>();
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()) {
                if (ni.OperationalStatus != OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                foreach (var ua in ni.GetIPProperties().UnicastAddresses) {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var b = ua.Address.GetAddressBytes();
                    if (b[0] == 127) continue;
                    if (b[0] == 169 && b[1] == 254) continue;
                    int prefix = 24;
                    try { if (ua.IPv4Mask != null) prefix = CountBits(ua.IPv4Mask.GetAddressBytes()); } catch { }
                    // A mask outside /22 to /30, or one that cannot be read, falls back to /24, so
                    // one address contributes at most 1021 targets.
                    if (prefix < 22 || prefix > 30) prefix = 24;
                    uint my = ToUint(b);
                    uint mask = uint.MaxValue << (32 - prefix);
                    uint first = my & mask, last = first | ~mask;
                    for (uint v = first + 1; v < last; v++) {
                        if (v == my) continue;
                        if (seen.Add(v)) targets.Add(FromUint(v));
                    }
                }
            }
            return targets;
        }

        /// <summary>"192.168.000.051" → "192.168.0.51": 앞자리 0을 8진수로 읽지 않게 합니다.</summary>
        public static string DecimalIp(string text) {
            // Strips leading zeros from each octet but always keeps one digit, because the
            // lookahead needs a digit left before the next dot or the end. So "051" becomes "51"
            // and "000" becomes "0".
            return System.Text.RegularExpressions.Regex.Replace(text, @"(?<=^|\.)0+(?=\d+(?:\.|$))", "");
        }

        /// <summary>"192.168.10." → 같은 앞 3옥텟의 .1~.254 대상 목록.</summary>
        public static List<IPAddress> RangeTargets(string text) {
            var targets = new List<IPAddress>();
            var parts = text.Trim().TrimEnd('.').Split('.');
            if (parts.Length < 3) return targets;
            int a, b, c;
            if (!int.TryParse(parts[0], out a) || !int.TryParse(parts[1], out b) || !int.TryParse(parts[2], out c)) return targets;
            if (a < 1 || a > 223 || b < 0 || b > 255 || c < 0 || c > 255) return targets;
            for (int v = 1; v <= 254; v++) targets.Add(new IPAddress(new byte[] { (byte)a, (byte)b, (byte)c, (byte)v }));
            return targets;
        }

        /// <summary>게이트웨이가 있는 로컬 IPv4의 앞 3옥텟(예: 192.168.0.).</summary>
        public static string LocalPrefix() {
            // Uses the same filters as LocalTargets and also requires a gateway. The first
            // qualifying IPv4 address wins whatever its mask, and "192.168.0." is returned when
            // none qualifies. The trailing dot matches the input RangeTargets expects.
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()) {
                if (ni.OperationalStatus != OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                if (ni.GetIPProperties().GatewayAddresses.Count == 0) continue;
                foreach (var ua in ni.GetIPProperties().UnicastAddresses) {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var b = ua.Address.GetAddressBytes();
                    if (b[0] == 127) continue;
                    if (b[0] == 169 && b[1] == 254) continue;
                    return b[0] + "." + b[1] + "." + b[2] + ".";
                }
            }
            return "192.168.0.";
        }

        /// <summary>장치/프린터 서비스 진단용 로컬 IPv4 전체.</summary>
        public static List<string> LocalAddresses() {
            // Uses the same filters as LocalTargets without the gateway requirement and returns
            // each address as text, in interface order.
            var bindings = new List<string>();
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()) {
                if (ni.OperationalStatus != OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                foreach (var ua in ni.GetIPProperties().UnicastAddresses) {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var b = ua.Address.GetAddressBytes();
                    if (b[0] == 127) continue;
                    if (b[0] == 169 && b[1] == 254) continue;
                    bindings.Add(ua.Address.ToString());
                }
            }
            return bindings;
        }

        static int CountBits(byte[] m) {
            int c = 0;
            foreach (int x in m)
                for (int i = 0; i < 8; i++) if ((x & (0x80 >> i)) != 0) c++;
            return c;
        }
        /// <summary>
        /// Big-endian: the first octet becomes the high byte, so numeric order follows address
        /// order and subnet masks apply directly.
        /// </summary>
        static uint ToUint(byte[] a) { return ((uint)a[0] << 24) | ((uint)a[1] << 16) | ((uint)a[2] << 8) | a[3]; }
        static IPAddress FromUint(uint v) { return new IPAddress(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }); }

        // 아주 작은 BER 리더(파서 안전용: 모든 읽기에서 범위와 길이를 검사)
        class Ber {
            /// <summary>
            /// _end is exclusive. A reader for a nested value is created over the content span that
            /// a parent's Next returned.
            /// </summary>
            readonly byte[] _d;
            readonly int _end;
            int _pos;
            public Ber(byte[] d, int start, int end) { _d = d; _pos = start; _end = end; }
            /// <summary>
            /// Reads one TLV at _pos and moves past its content; start and len describe only the
            /// content. At least the tag and length bytes must fit before _end, long-form lengths
            /// may use one to three bytes, and content running past _end fails. Example: 0x82 0x01
            /// 0x2C reads a count of 2 and a length of 300.
            /// </summary>
            public bool Next(out byte tag, out int start, out int len) {
                tag = 0; start = 0; len = 0;
                if (_pos + 2 > _end) return false;
                tag = _d[_pos++];
                int l = _d[_pos++];
                if ((l & 0x80) != 0) {
                    int count = l & 0x7F;
                    if (count < 1 || count > 3 || _pos + count > _end) return false;
                    l = 0;
                    for (int i = 0; i < count; i++) l = (l << 8) | _d[_pos++];
                }
                if (_pos + l > _end) return false;
                start = _pos; len = l; _pos += l;
                return true;
            }
        }
    }
}
