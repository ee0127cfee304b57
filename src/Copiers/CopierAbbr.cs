/*
 * Keeps a local XML record of which copier each shared folder was registered on, and talks to a
 * second kind of copier web address book over HTTP. Each record helper reads the whole file on
 * every call and sees entries newest first; Remember rewrites the file under a lock. Http,
 * Entries, Value and the Check validators are shared with CanonAddressBook. The device part reads
 * the model from the root page and reads and posts the address list with the factory admin
 * account. It confirms each save by reading the list back, and can ask the device to test an SMB
 * connection to this PC or compare a stored SMB entry with the current settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace PrinterSetup
{
    // 이 PC가 복합기 주소록에 등록한 기록과, 신도리코 복합기 웹 주소록 클라이언트.
    internal static class CopierAbbr
    {
        // 신도리코 웹 화면 경로와 공장 초기 관리자 계정
        const string ModelPath = "/", AddressPath = "/address", SmbTestPath = "/smbtest";
        /// <summary>
        /// Fixed account used for every address-list and SMB-test request; when the device rejects
        /// it, registration stops and the checks fall back to a real scan.
        /// </summary>
        const string FactoryUser = "admin", FactoryPassword = "1234567812345678";
        /// <summary>
        /// Sentinel returned by SmbCheck, distinct from null (success) and from an error message:
        /// the connection could not be fully confirmed, so a real scan must decide.
        /// </summary>
        const string ActualScanRequired = "MELTATRA_ACTUAL_SCAN_REQUIRED";
        /// <summary>
        /// Serialises Remember's read-modify-write of the record file; the read helpers take no
        /// lock.
        /// </summary>
        static readonly object Gate = new object();

        /// <summary>
        /// Stored under the machine-wide common application data folder, so the record is shared by
        /// all users.
        /// </summary>
        static string FileName { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PNRSetup", "copier-abbr.xml"); } }

        // ---- 등록 기록 (최근 것이 앞) ----
        static List<XElement> Records()
        {
            // Entries are appended in file order, so reversing puts the newest first. A missing
            // file, unreadable XML or a missing root element all give an empty list.
            try { return File.Exists(FileName) ? XDocument.Load(FileName).Root.Elements("entry").Reverse().ToList() : new List<XElement>(); }
            catch (Exception) { return new List<XElement>(); }
        }

        /// <summary>
        /// A missing attribute reads as an empty string.
        /// </summary>
        static string A(XElement e, string name) { return (string)e.Attribute(name) ?? ""; }

        static XElement Find(string copier, string share)
        {
            // An empty copier matches any copier; share is compared ignoring case, and the newest
            // matching record wins.
            return Records().FirstOrDefault(e => (copier.Length == 0 || A(e, "copier") == copier)
                && A(e, "share").Equals(share, StringComparison.OrdinalIgnoreCase));
        }

        public static void Remember(string copier, string host, string share, string name, string kind)
        {
            lock (Gate)
            {
                // Drops older records for the same copier and share, so each pair keeps one
                // record; copier is compared exactly and share ignoring case.
                List<XElement> keep = Records().Where(e => !(A(e, "copier") == copier
                    && A(e, "share").Equals(share, StringComparison.OrdinalIgnoreCase))).ToList();
                // Restores oldest-first file order, so the new record appended last reads as the
                // newest.
                keep.Reverse();
                keep.Add(new XElement("entry", new XAttribute("copier", copier), new XAttribute("host", host),
                    new XAttribute("share", share), new XAttribute("name", name), new XAttribute("kind", kind),
                    new XAttribute("time", DateTime.Now.ToString("s"))));
                // Creates the folder on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                // Rewrites the whole file; a failure here is not caught and reaches the caller.
                new XDocument(new XElement("copiers", keep)).Save(FileName);
            }
        }

        public static List<string> RegisteredCopiers(string share)
        {
            // Returns distinct copiers that have a record for this share, newest first.
            return Records().Where(e => A(e, "share").Equals(share, StringComparison.OrdinalIgnoreCase))
                .Select(e => A(e, "copier")).Distinct().ToList();
        }

        public static string RegisteredName(string copier, string share)
        {
            XElement e = Find(copier, share);
            // Returns empty when no record exists.
            return e == null ? "" : A(e, "name");
        }

        public static string DefaultName()
        {
            string n = Environment.UserName;
            // Truncated to 24 characters, the name limit used by RegisterSmb below.
            return n.Length <= 24 ? n : n.Substring(0, 24);
        }

        public static bool AlreadyRegistered(string copier, string host, string share)
        {
            XElement e = Find(copier, share);
            // True only when the newest record for this copier and share also names the same host,
            // ignoring case.
            return e != null && A(e, "host").Equals(host, StringComparison.OrdinalIgnoreCase);
        }

        public static string RegisteredHost(string copier, string share)
        {
            XElement e = Find(copier, share);
            return e == null ? "" : A(e, "host");
        }

        // 직접 등록·교세라·캐논 기록은 이 프로그램이 복합기 쪽을 점검할 수 없어 실제 스캔으로 확인한다.
        public static bool NeedsActualScan(string copier, string share)
        {
            XElement e = Find(copier, share);
            // Any kind other than "auto" needs a real scan; with no record at all the result is
            // false.
            return e != null && A(e, "kind") != "auto";
        }

        // 복합기 쪽으로 나가는 이 PC의 IPv4 (복합기를 향해 연결한 UDP 소켓의 로컬 주소).
        public static string PcIpFor(string copier)
        {
            IPAddress ip;
            // Only IPv4 literals take the routing path; host names, IPv6 and null fall through to
            // the local address list.
            if (IPAddress.TryParse(copier ?? "", out ip) && ip.AddressFamily == AddressFamily.InterNetwork)
            {
                try
                {
                    using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                    {
                        // Connecting a UDP socket sends no packet; it only makes the OS choose the
                        // route, and so the local address, toward the copier.
                        s.Connect(ip, 9);
                        return ((IPEndPoint)s.LocalEndPoint).Address.ToString();
                    }
                }
                catch (SocketException) { }
            }
            // Fallback is the first address from Snmp.LocalAddresses, or empty when it returns
            // none.
            List<string> own = Snmp.LocalAddresses();
            return own.Count > 0 ? own[0] : "";
        }

        // ---- 복합기 웹 (HTTP) ----
        internal static string Http(string ip, string path, string user, string pass, Dictionary<string, string> form, out int status)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://" + ip + path);
            // Both the connect and the stream reads time out after 15 s, and the proxy is bypassed
            // so requests go straight to the device.
            req.Timeout = req.ReadWriteTimeout = 15000;
            req.Proxy = null;
            if (user != null)
                req.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pass));
            if (form != null)
            {
                // The form body is key=value pairs joined by '&' with each part percent-escaped,
                // and a null value is sent as empty, e.g. name "A B" gives name=A%20B.
                byte[] body = Encoding.UTF8.GetBytes(string.Join("&", form.Select(p =>
                    Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")).ToArray()));
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            HttpWebResponse res;
            // Error statuses raise WebException, but their response is kept, so callers see 401,
            // 403 or 404 in status with the body instead of an exception.
            try { res = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex)
            {
                res = ex.Response as HttpWebResponse;
                // Only a failure with no HTTP response at all, such as a timeout or a refused
                // connection, throws.
                if (res == null) throw new InvalidOperationException("복합기(" + ip + ") 웹 화면에 연결하지 못했어요: " + ex.Message);
            }
            using (res)
            using (StreamReader reader = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            {
                status = (int)res.StatusCode;
                return reader.ReadToEnd();
            }
        }

        internal static List<Dictionary<string, string>> Entries(string json)
        {
            // Expects a JSON array of objects whose values deserialize as strings; each object
            // becomes one address entry.
            return new JavaScriptSerializer().Deserialize<List<Dictionary<string, string>>>(json);
        }

        internal static string Value(Dictionary<string, string> entry, string key)
        {
            string v;
            // A missing key and a null value both read as empty, so comparisons never see null.
            return entry.TryGetValue(key, out v) && v != null ? v : "";
        }

        internal static void CheckName(string name, int max)
        {
            // Rejects a name that is blank, longer than max, or contains a control character or
            // '|'.
            if (string.IsNullOrWhiteSpace(name) || name.Length > max || Regex.IsMatch(name, @"[\x00-\x1f|]"))
                throw new ArgumentException("주소록 이름은 1~" + max + "자로 입력해 주세요.");
        }

        // SMB 수신인 값 (신도리코·캐논 공통). pass가 null이면 비밀번호는 아직 보지 않는다.
        internal static void CheckSmb(string name, int nameMax, string host, string share, string user, string pass)
        {
            CheckName(name, nameMax);
            // Host, share and user may hold only ASCII letters, digits, '_', '.' and '-', up to
            // 64, 40 and 32 characters. Only the share may also contain '$', e.g. "scan$".
            if (!Regex.IsMatch(host ?? "", @"^[A-Za-z0-9_.-]{1,64}$") || !Regex.IsMatch(share ?? "", @"^[A-Za-z0-9_.$-]{1,40}$")
                || !Regex.IsMatch(user ?? "", @"^[A-Za-z0-9_.-]{1,32}$"))
                throw new ArgumentException("받을 PC·공유 이름·스캔 계정을 영문·숫자로 확인해 주세요.");
            // A null pass skips the password check, while an empty one is rejected.
            if (pass != null && pass.Length == 0) throw new ArgumentException("스캔 계정 비밀번호를 입력해 주세요.");
        }

        internal static void CheckFtp(string name, int nameMax, string host, int port, string root, string user, string pass)
        {
            CheckName(name, nameMax);
            if (!Regex.IsMatch(host ?? "", @"^[A-Za-z0-9_.-]{1,64}$"))
                throw new ArgumentException("받을 PC의 호스트 이름 또는 IPv4 주소를 선택해 주세요.");
            if (port < 1 || port > 65535) throw new ArgumentException("FTP 포트는 1~65535로 입력해 주세요.");
            // Root must start with '/', be at most 128 characters and hold no control characters;
            // null or empty fails.
            if (string.IsNullOrEmpty(root) || root[0] != '/' || root.Length > 128 || Regex.IsMatch(root, @"[\x00-\x1f]"))
                throw new ArgumentException("FTP 경로는 /로 시작하는 128자 이내로 입력해 주세요.");
            // User also allows '@'; pass must be 1 to 32 characters with no control characters.
            if (!Regex.IsMatch(user ?? "", @"^[A-Za-z0-9_.@-]{1,32}$") || string.IsNullOrEmpty(pass) || pass.Length > 32
                || Regex.IsMatch(pass, @"[\x00-\x1f]"))
                throw new ArgumentException("FTP 사용자명(영문·숫자)과 암호(1~32자)를 확인해 주세요.");
        }

        // ---- 신도리코 ----
        static string SindohModel(string copier)
        {
            int status;
            // Null means the page is not this device family's. The match is the prefix, spaces,
            // optional letters, digits and any word characters, e.g. the prefix followed by
            // "N500".
            Match m = Regex.Match(Http(copier, ModelPath, null, null, null, out status), @"SINDOH\s+[A-Z]*\d+\w*", RegexOptions.IgnoreCase);
            return m.Success ? m.Value : null;
        }

        static List<Dictionary<string, string>> SindohEntries(string copier)
        {
            int status;
            // Always uses the factory account, so a 401 or 403 means it was changed and
            // registration stops.
            string body = Http(copier, AddressPath, FactoryUser, FactoryPassword, null, out status);
            if (status == 401 || status == 403)
                throw new InvalidOperationException("신도리코 관리자 암호가 초기값에서 바뀌어 자동 등록할 수 없어요. 복합기 웹 화면에서 직접 등록해 주세요.");
            if (status != 200) throw new InvalidOperationException("신도리코 주소록을 읽지 못했어요. (HTTP " + status + ")");
            return Entries(body);
        }

        // 같은 이름이 없을 때만 새로 저장하고, 다시 읽어 값이 맞는지 확인한다.
        static string Save(string copier, string name, Dictionary<string, string> fields, bool favorite, bool n500, Action<string> log)
        {
            // The model is re-read on each save. When n500 is true, the model text must also
            // contain "N500", ignoring case; FTP and email set it.
            string model = SindohModel(copier);
            if (model == null || (n500 && model.IndexOf("N500", StringComparison.OrdinalIgnoreCase) < 0))
                throw new InvalidOperationException((model ?? "이 복합기") + "는 " + fields["type"].ToUpperInvariant() + " 주소록 자동 등록을 지원하지 않아요.");
            // Any entry with this name blocks the save, whatever its type; this path never edits
            // an existing entry.
            if (SindohEntries(copier).Any(e => Value(e, "name") == name))
                throw new InvalidOperationException("신도리코 주소록에 같은 이름 [" + name + "]이 이미 있어요. 다른 이름을 입력하거나 복합기에서 기존 항목을 지워 주세요.");
            Dictionary<string, string> form = new Dictionary<string, string>(fields);
            form["name"] = name;
            // favorite is posted as "1" or "0".
            form["favorite"] = favorite ? "1" : "0";
            int status;
            Http(copier, AddressPath, FactoryUser, FactoryPassword, form, out status);
            if (status != 200) throw new InvalidOperationException("신도리코 주소록 저장이 거부됐어요. (HTTP " + status + ")");
            // Only the password is dropped before the read-back check, so name, type, favorite and
            // the other fields must all match one entry exactly.
            form.Remove("password");
            if (!SindohEntries(copier).Any(e => form.All(p => Value(e, p.Key) == p.Value)))
                throw new InvalidOperationException("저장한 [" + name + "] 항목을 복합기 주소록에서 확인하지 못했어요.");
            log("신도리코 " + model + " " + fields["type"].ToUpperInvariant() + " 주소 [" + name + "] 저장 확인" + (favorite ? " (상용)" : ""));
            // The model text is returned for the callers' result strings.
            return model;
        }

        public static string RegisterSmb(string copier, string name, string host, string share, string user, string pass,
            Action<string> log, bool favorite)
        {
            // The name limit here is 24 characters, and pass must be non-empty.
            CheckSmb(name, 24, host, share, user, pass);
            return Save(copier, name, new Dictionary<string, string> { { "type", "smb" }, { "host", host }, { "path", share },
                { "user", user }, { "password", pass } }, favorite, false, log);
        }

        public static void ValidateN500Ftp(string name, string host, int port, string root, string user, string pass)
        {
            CheckFtp(name, 24, host, port, root, user, pass);
        }

        public static string RegisterN500Ftp(string copier, string name, string host, int port, string root, string user,
            string pass, bool favorite, Action<string> log)
        {
            ValidateN500Ftp(name, host, port, root, user, pass);
            // n500 is true, so FTP is refused unless the model text contains N500.
            string model = Save(copier, name, new Dictionary<string, string> { { "type", "ftp" }, { "host", host },
                { "port", port.ToString() }, { "path", root }, { "user", user }, { "password", pass } }, favorite, true, log);
            return model + " FTP" + (favorite ? " 상용" : "");
        }

        public static string RegisterN500Email(string copier, string name, string email, bool favorite, Action<string> log)
        {
            CheckName(name, 24);
            // Uses the same shape check as CanonAddressBook.RegisterEmail.
            if (!Regex.IsMatch(email ?? "", @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) throw new ArgumentException("이메일 주소를 확인해 주세요.");
            string model = Save(copier, name, new Dictionary<string, string> { { "type", "email" }, { "email", email } }, favorite, true, log);
            return model + " 이메일" + (favorite ? " 상용" : "");
        }

        // 복합기가 이 PC의 SMB(445)에 닿는지 복합기 쪽 점검 기능으로 확인한다.
        // null=정상, ActualScanRequired=로그인은 실제 스캔으로 확인, 그 밖=문제.
        public static string SmbCheck(string copier, string pcIp, string user, string pass, Action<string> log, out string factoryAccount)
        {
            // Set to the factory user only once the test request is answered with 200.
            factoryAccount = null;
            // Any exception, including unreachable-device errors from Http and JSON parse
            // failures, becomes the returned message.
            try
            {
                // A root page without the model text cannot run the test.
                if (SindohModel(copier) == null)
                {
                    log("  복합기(" + copier + "): 원격 연결 점검을 지원하지 않는 기종.");
                    return ActualScanRequired;
                }
                int status;
                // Posts the PC address and the scan credentials to the test page using the factory
                // account.
                string body = Http(copier, SmbTestPath, FactoryUser, FactoryPassword,
                    new Dictionary<string, string> { { "host", pcIp }, { "user", user }, { "password", pass } }, out status);
                // A 401 or 403 means the factory password was changed, and a 404 means the page is
                // absent. Both leave the check to a real scan rather than reporting a failure.
                if (status == 401 || status == 403 || status == 404)
                {
                    log("  복합기(" + copier + "): " + (status == 404 ? "연결 점검 기능 없음." : "관리자 암호가 초기값이 아니어서 연결 점검 생략."));
                    return ActualScanRequired;
                }
                if (status != 200) return "복합기 연결 점검 응답 오류 (HTTP " + status + ")";
                factoryAccount = FactoryUser;
                // The reply is a JSON object. connected must be a JSON true, and a missing message
                // shows as empty parentheses in the text.
                Dictionary<string, object> r = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                object connected, login, message;
                r.TryGetValue("message", out message);
                if (!r.TryGetValue("connected", out connected) || !(connected is bool) || !(bool)connected)
                    return "복합기가 이 PC의 공유폴더(445)에 연결하지 못했어요. 방화벽과 PC IP를 확인해 주세요. (" + message + ")";
                // A boolean login decides the result; without one only the connection is
                // confirmed.
                if (r.TryGetValue("login", out login) && login is bool)
                    return (bool)login ? null : "복합기에서 스캔 계정 '" + user + "' 로그인이 거부됐어요. 비밀번호를 확인해 주세요.";
                log("  복합기(" + copier + ") → PC(" + pcIp + ") 445 연결 확인. 로그인은 실제 스캔으로 확인 필요.");
                return ActualScanRequired;
            }
            catch (Exception ex) { return ex.Message; }
        }

        // 복합기 주소록에 저장된 SMB 항목이 이 PC·공유·계정과 맞는지. null=맞음 또는 확인할 수 없음.
        public static string CheckStoredSmb(string copier, string host, string share, string user, Action<string> log)
        {
            List<Dictionary<string, string>> smb;
            try
            {
                // Null means matched or not checkable, so a device whose model text is not found
                // and any read error (logged below) both return null.
                if (SindohModel(copier) == null) return null;
                // Keeps SMB entries whose path equals the share, ignoring case.
                smb = SindohEntries(copier).Where(e => Value(e, "type") == "smb"
                    && Value(e, "path").Equals(share, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            catch (Exception ex)
            {
                log("  복합기(" + copier + ") 주소록 확인 생략: " + ex.Message);
                return null;
            }
            // Mismatches are returned as messages, not thrown.
            if (smb.Count == 0) return "주소록에 \\\\" + host + "\\" + share + " 항목이 없어요. [복합기 주소록에 등록]을 다시 해 주세요.";
            // When several entries share the path, the first one with the same host is checked. If
            // none has it, the first entry's host is reported.
            Dictionary<string, string> same = smb.FirstOrDefault(e => Value(e, "host").Equals(host, StringComparison.OrdinalIgnoreCase));
            if (same == null)
                return "주소록의 받을 PC가 " + Value(smb[0], "host") + " 이에요. 지금 PC는 " + host + " 이에요. [복합기 주소록에 등록]을 다시 해 주세요.";
            // The user name is compared ignoring case.
            if (!Value(same, "user").Equals(user, StringComparison.OrdinalIgnoreCase))
                return "주소록 [" + Value(same, "name") + "]의 스캔 계정이 " + Value(same, "user") + " 이에요. 지금 계정은 " + user + " 이에요.";
            log("  복합기(" + copier + ") 주소록 [" + Value(same, "name") + "] \\\\" + host + "\\" + share + " 확인.");
            return null;
        }
    }
}
