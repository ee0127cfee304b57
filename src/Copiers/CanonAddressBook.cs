/*
 * Registers SMB, FTP and email recipients in a copier's web address book over HTTP. Connect reads
 * the device's root page to get the model text. It then reads the address list with the admin
 * Basic credentials, so a rejected login fails before anything is changed. Save checks the model
 * code against the two supported lists and uses SameName to find an existing entry with the same
 * name. It posts the form with that entry's id to edit it, or without an id to add a new one, and
 * reads the list back to confirm. CanonSmbCompatibility.Prepare reuses Form and SameName to check
 * a device's SMB form without saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrinterSetup
{
    // 캐논 복합기 웹 주소록: 관리자 로그인, 같은 이름의 항목 하나는 수정, 없으면 새로 저장하고 다시 읽어 확인.
    internal static class CanonAddressBook
    {
        // 캐논 웹 화면 경로와 공장 초기 관리자 암호
        const string ModelPath = "/", AddressPath = "/address", FormPath = "/address/form?type=";
        const string FactoryPassword = "7654321";
        /// <summary>
        /// Field names that CanonSmbCompatibility.Prepare requires to appear as name attributes in
        /// the device's SMB entry form.
        /// </summary>
        internal static readonly string[] SmbFields = { "name", "host", "path", "user", "password" };

        // imageRUNNER ADVANCE DX C3822/C3826/C3830/C3835, C3922/C3926/C3930/C3935, imageRUNNER C3226/C3326
        static readonly string[] SmbModels = { "C3822", "C3826", "C3830", "C3835", "C3922", "C3926", "C3930", "C3935", "C3226", "C3326" };
        // imageRUNNER ADVANCE DX C5840/C5850/C5860/C5870, C257/C357, imageRUNNER ADVANCE C3525/C3530
        static readonly string[] CompatibilityModels = { "C5840", "C5850", "C5860", "C5870", "C257", "C357", "C3525", "C3530" };

        /// <summary>
        /// Connection state passed to every later call: the device IP, the admin user and password
        /// sent as Basic credentials, and the model text read from the root page.
        /// </summary>
        internal sealed class Client
        {
            public string ModelName;
            internal string Ip, User, Password;
        }

        /// <summary>
        /// Returns the upper-cased model code, or empty when the text has no maker or product-line
        /// marker or no C-number. Example: "imageRUNNER ADVANCE DX C3830i" passes the first test,
        /// the second match takes "C3830i", and group 1 gives "C3830". A null model becomes empty
        /// and yields empty.
        /// </summary>
        public static string ModelCode(string model)
        {
            string s = model ?? "";
            if (!Regex.IsMatch(s, @"canon|imagerunner|\biR\b|\biR-", RegexOptions.IgnoreCase)) return "";
            Match m = Regex.Match(s, @"\b(C\d{3,4})[A-Za-z]*\b", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.ToUpperInvariant() : "";
        }

        public static bool IsCompatibility(string model)
        {
            return Array.IndexOf(CompatibilityModels, ModelCode(model)) >= 0;
        }

        public static bool IsSupported(string model)
        {
            // A model is supported when its code is in either list; an empty code matches neither.
            return Array.IndexOf(SmbModels, ModelCode(model)) >= 0 || IsCompatibility(model);
        }

        public static Client Connect(string ip, string adminPassword, string adminUser)
        {
            int status;
            // No credentials are sent here. Only the root page is read, and the model text runs
            // from the matched prefix up to the next tag or line break.
            Match m = Regex.Match(CopierAbbr.Http(ip, ModelPath, null, null, null, out status), @"Canon\s+[^<\r\n]*", RegexOptions.IgnoreCase);
            if (!m.Success || ModelCode(m.Value).Length == 0) throw new NotSupportedException("캐논 복합기 웹 화면이 아니에요.");
            // A null admin password falls back to FactoryPassword; RegisterFtp and RegisterEmail
            // always pass null.
            Client c = new Client { ModelName = m.Value.Trim(), Ip = ip, User = adminUser, Password = adminPassword ?? FactoryPassword };
            // The list is read only to test the login. A 401 or 403 throws here, so no Client is
            // returned when the credentials are rejected.
            Entries(c);
            return c;
        }

        static List<Dictionary<string, string>> Entries(Client c)
        {
            int status;
            // Returns the device's JSON address list. A 401 or 403 is reported as a login failure,
            // and any other non-200 status as a failure to open the list.
            string body = CopierAbbr.Http(c.Ip, AddressPath, c.User, c.Password, null, out status);
            if (status == 401 || status == 403)
                throw new InvalidOperationException("캐논 관리자 로그인에 실패했어요. 관리자 계정과 암호를 확인해 주세요.");
            if (status != 200) throw new InvalidOperationException("캐논 주소록을 열지 못했어요. (HTTP " + status + ")");
            return CopierAbbr.Entries(body);
        }

        // 같은 이름이 다른 종류이거나 여럿이면 멈춘다. 같은 종류 하나면 그 항목을 돌려준다.
        internal static Dictionary<string, string> SameName(Client c, string name, string type)
        {
            // Name match is exact and case-sensitive against the list as it is read now.
            List<Dictionary<string, string>> same = Entries(c).Where(e => CopierAbbr.Value(e, "name") == name).ToList();
            if (same.Any(e => CopierAbbr.Value(e, "type") != type))
                throw new InvalidOperationException("캐논 주소록에 같은 이름 [" + name + "]의 다른 종류 수신인이 이미 있어요. 다른 이름을 입력해 주세요.");
            if (same.Count > 1)
                throw new InvalidOperationException("캐논 주소록에 같은 이름 [" + name + "]이 여러 개 있어요. 복합기에서 정리한 뒤 다시 등록해 주세요.");
            // Null when no entry has this name.
            return same.FirstOrDefault();
        }

        internal static string Form(Client c, string type)
        {
            int status;
            // Appends the recipient type to the form path, e.g. "smb" gives
            // /address/form?type=smb, and returns the page's HTML.
            string body = CopierAbbr.Http(c.Ip, FormPath + type, c.User, c.Password, null, out status);
            if (status != 200) throw new InvalidOperationException(c.ModelName + " 주소 입력 양식을 열지 못했어요. (HTTP " + status + ")");
            return body;
        }

        static void Save(Client c, string name, Dictionary<string, string> fields, bool oneTouch, Action<string> log)
        {
            // Checked on every save, so a Client that Connect accepted can still be refused for an
            // unsupported model code.
            if (!IsSupported(c.ModelName)) throw new InvalidOperationException(c.ModelName + " 기종은 주소록 자동 등록을 지원하지 않아요.");
            // Must run before the post: it throws on a same-name entry of another type or on
            // duplicates, and its result decides edit versus add.
            Dictionary<string, string> old = SameName(c, name, fields["type"]);
            // Copies the fields so the caller's dictionary is not changed by the keys added below.
            Dictionary<string, string> form = new Dictionary<string, string>(fields);
            form["name"] = name;
            form["onetouch"] = oneTouch ? "1" : "0";
            // Posting the existing entry's id edits that entry instead of adding a second one with
            // the same name.
            if (old != null) form["id"] = CopierAbbr.Value(old, "id");
            int status;
            CopierAbbr.Http(c.Ip, AddressPath, c.User, c.Password, form, out status);
            if (status != 200) throw new InvalidOperationException("캐논 주소록 저장이 거부됐어요. (HTTP " + status + ")");
            // Password and id are dropped, so the read-back check requires every other posted
            // field, including name and onetouch, to appear with the same string value in one
            // entry.
            form.Remove("password");
            form.Remove("id");
            if (!Entries(c).Any(e => form.All(p => CopierAbbr.Value(e, p.Key) == p.Value)))
                throw new InvalidOperationException("저장한 [" + name + "] 항목을 캐논 주소록에서 확인하지 못했어요.");
            log("캐논 " + c.ModelName + " " + fields["type"].ToUpperInvariant() + " 주소 [" + name + "] " + (old != null ? "수정" : "신규 저장") + " 확인");
        }

        public static string Register(Client client, string name, string host, string share, string user, string pass,
            Action<string> log, bool oneTouch)
        {
            // The name limit on this path is 32 characters, against 24 in CopierAbbr.RegisterSmb.
            CopierAbbr.CheckSmb(name, 32, host, share, user, pass);
            Save(client, name, new Dictionary<string, string> { { "type", "smb" }, { "host", host }, { "path", share },
                { "user", user }, { "password", pass } }, oneTouch, log);
            return client.ModelName;
        }

        public static string RegisterSmb(string ip, string name, string host, string share, string user, string pass,
            Action<string> log, string adminPassword)
        {
            // Connects as "Administrator" with the given password (the factory one when null) and
            // saves without one-touch.
            return Register(Connect(ip, adminPassword, "Administrator"), name, host, share, user, pass, log, false);
        }

        public static void ValidateFtp(string name, string host, int port, string root, string user, string pass)
        {
            CopierAbbr.CheckFtp(name, 32, host, port, root, user, pass);
        }

        public static string RegisterFtp(string ip, string name, string host, int port, string root, string user, string pass,
            Action<string> log)
        {
            ValidateFtp(name, host, port, root, user, pass);
            // A null password here means FactoryPassword is used.
            Client c = Connect(ip, null, "Administrator");
            // FTP entries on this path are always saved as one-touch.
            Save(c, name, new Dictionary<string, string> { { "type", "ftp" }, { "host", host }, { "port", port.ToString() },
                { "path", root }, { "user", user }, { "password", pass } }, true, log);
            return c.ModelName + " FTP 원터치";
        }

        public static string RegisterEmail(string ip, string name, string email, Action<string> log)
        {
            CopierAbbr.CheckName(name, 32);
            if (!Regex.IsMatch(email ?? "", @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) throw new ArgumentException("이메일 주소를 확인해 주세요.");
            Client c = Connect(ip, null, "Administrator");
            Save(c, name, new Dictionary<string, string> { { "type", "email" }, { "email", email } }, false, log);
            return c.ModelName + " 이메일";
        }
    }

    // 호환 기종: 저장 전에 그 기종의 SMB 입력 양식에 필요한 항목이 모두 있는지와 같은 이름 충돌을 확인한다.
    internal static class CanonSmbCompatibility
    {
        /// <summary>
        /// Runs the checks that a save would fail on, without posting anything; the client must
        /// come from Connect.
        /// </summary>
        public static void Prepare(CanonAddressBook.Client client, string name, string host, string share, string user)
        {
            // Passing null as the password skips the password check, since Prepare does not take
            // one.
            CopierAbbr.CheckSmb(name, 32, host, share, user, null);
            string form = CanonAddressBook.Form(client, "smb");
            // A field counts as present when the HTML has name= followed by an optional quote, the
            // field name, then a quote, space or '>'. For example, name="host" matches host, while
            // name="hostname" does not.
            string[] missing = CanonAddressBook.SmbFields.Where(f => !Regex.IsMatch(form, "name=[\"']?" + f + "[\"' >]")).ToArray();
            if (missing.Length > 0)
                throw new InvalidOperationException(client.ModelName + " SMB 입력 양식에 " + string.Join(", ", missing) + " 항목이 없어 자동 등록할 수 없어요.");
            // The result is discarded; the call is made only for its exceptions on a clashing or
            // duplicated name.
            CanonAddressBook.SameName(client, name, "smb");
        }
    }
}
