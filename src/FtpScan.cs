/*
 * Sets up scan-to-folder over FTP on the local machine, and provides a dialog that builds a
 * scanner-driver catalog. ScanCommon holds helpers for local accounts (look up and check
 * credentials, reset a password, unlock, create if missing, grant Modify on a folder), plus
 * desktop shortcuts and a process runner. FtpScan.Run uses them under FtpServerManager's lock: it
 * installs the FTP feature if needed, checks the port, prepares the folder and account, configures
 * the site through appcmd, opens the firewall, waits for the port and saves an FtpProfile.
 * ScannerCatalogDialog scans a folder and hashes and saves packages on background threads, passing
 * results back to the UI thread with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using Microsoft.Win32;

namespace PrinterSetup
{
    // ──────────── 공용 계정/권한 처리 ────────────

    static class ScanCommon
    {
        /// <summary>
        /// Three-way result of CheckUser, so a missing account can be told apart from an existing
        /// one with a wrong password.
        /// </summary>
        public const int UserNone = 0;      // 계정 없음
        public const int UserMatch = 1;     // 있고 비밀번호 일치
        public const int UserMismatch = 2;   // 있고 비밀번호 불일치

        /// <summary>
        /// Looks the name up in the local machine's accounts and returns UserNone, changing
        /// nothing, when it is absent. Unlocking and enabling are each best-effort with errors
        /// swallowed. ValidateCredentials is tried with Negotiate and retried with default options
        /// only if that throws. If both throw, ok stays false, so UserMismatch can also mean the
        /// check could not run.
        /// </summary>
        public static int CheckUser(string user, string pass)
        {
            using (var ctx = new PrincipalContext(ContextType.Machine))
            {
                var found = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, user);
                if (found == null) return UserNone;
                // 잠겨 있으면 풀고, 꺼져 있으면 켜서 로그인 판정을 제대로 받게
                try { if (found.IsAccountLockedOut()) found.UnlockAccount(); } catch { }
                try
                {
                    if (!(found.Enabled ?? false)) { found.Enabled = true; found.Save(); }
                }
                catch { }
                // The principal is released before validation, which needs only the context; the
                // context stays open until the using block ends.
                found.Dispose();
                bool ok = false;
                try { ok = ctx.ValidateCredentials(user, pass, ContextOptions.Negotiate); }
                catch { try { ok = ctx.ValidateCredentials(user, pass); } catch { } }
                return ok ? UserMatch : UserMismatch;
            }
        }

        /// <summary>
        /// For an existing account, sets the password and marks it never-expiring and enabled in a
        /// single Save. A missing account returns silently, but exceptions from SetPassword or Save
        /// reach the caller. Unlocking happens after the Save and is best-effort.
        /// </summary>
        public static void ResetPassword(string user, string pass)
        {
            using (var ctx = new PrincipalContext(ContextType.Machine))
            using (var found = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, user))
            {
                if (found == null) { return; }
                found.SetPassword(pass);
                found.PasswordNeverExpires = true;
                found.Enabled = true;
                found.Save();
                try { if (found.IsAccountLockedOut()) found.UnlockAccount(); } catch { }
            }
        }

        /// <summary>
        /// Best-effort unlock: a missing account, an account that is not locked, or any exception
        /// all end without effect and without error.
        /// </summary>
        public static void Unlock(string user)
        {
            try
            {
                using (var ctx = new PrincipalContext(ContextType.Machine))
                using (var u = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, user))
                {
                    if (u != null && u.IsAccountLockedOut()) { u.UnlockAccount(); }
                }
            }
            catch { }
        }

        // 계정 보장: 없으면 새로 만들고 로그인 화면 목록에서 숨긴다
        public static bool EnsureUser(string user, string pass, Action<string> log, List<string> notes)
        {
            // Returns true only when this call created the account. An existing account keeps its
            // password: it is re-enabled if disabled, pass goes unused, and a note asks the user
            // to enter the existing password on the device.
            bool created = false;
            using (var ctx = new PrincipalContext(ContextType.Machine))
            {
                var found = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, user);
                if (found != null)
                {
                    if (!(found.Enabled ?? false))
                    {
                        found.Enabled = true;
                        found.Save();
                    }
                    notes.Add("'" + user + "' 계정이 이미 있어 비밀번호는 바꾸지 않았습니다. 복합기에는 기존 비밀번호를 넣어 주세요.");
                    log("  기존 계정 사용: " + user);
                    found.Dispose();
                }
                else
                {
                    // All properties are set before the single Save that creates the account. If
                    // that Save throws, the exception propagates and the registry step below is
                    // never reached.
                    var u = new UserPrincipal(ctx);
                    u.SamAccountName = user;
                    u.Description = Settings.CompanyName + " 스캔 전용 계정";
                    u.PasswordNeverExpires = true;
                    u.UserCannotChangePassword = true;
                    u.SetPassword(pass);
                    u.Enabled = true;
                    u.Save();
                    u.Dispose();
                    log("  계정 생성: " + user);
                    // 로그인 화면의 계정 목록에서 숨긴다
                    try
                    {
                        // CreateSubKey opens the UserList key or creates it, and the DWORD 0 is
                        // named after the account. Any error, such as missing rights, is
                        // swallowed, and the account is still reported as created.
                        using (var rk = Registry.LocalMachine.CreateSubKey(
                            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\SpecialAccounts\UserList"))
                        {
                            if (rk != null) { rk.SetValue(user, 0, RegistryValueKind.DWord); }
                        }
                    }
                    catch { }
                    created = true;
                }
            }
            return created;
        }

        /// <summary>
        /// Adds an Allow rule rather than replacing existing ones: the local account gets Modify on
        /// the folder, inherited by subfolders and files with no propagation limits. An unknown
        /// account or missing rights raises an exception to the caller.
        /// </summary>
        public static void GrantModify(string path, string user, Action<string> log)
        {
            var who = new NTAccount(Environment.MachineName, user);
            var rule = new FileSystemAccessRule(who, FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow);
            var sec = Directory.GetAccessControl(path);
            sec.AddAccessRule(rule);
            Directory.SetAccessControl(path, sec);
            log("  폴더 권한 추가: " + user + " (수정)");
        }

        /// <summary>
        /// Writes to the current user's desktop. A target starting with "http" (any case) becomes a
        /// plain-text .url file. Anything else becomes a .lnk built through the WScript.Shell COM
        /// object with late-bound reflection calls. Any exception returns false instead of
        /// throwing.
        /// </summary>
        public static bool Shortcut(string fileName, string target)
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (target.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    File.WriteAllText(Path.Combine(desktop, fileName + ".url"),
                        "[InternetShortcut]\r\nURL=" + target + "\r\n");
                    return true;
                }
                var t = Type.GetTypeFromProgID("WScript.Shell");
                var shell = Activator.CreateInstance(t);
                var lnk = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod,
                    null, shell, new object[] { Path.Combine(desktop, fileName + ".lnk") });
                lnk.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty,
                    null, lnk, new object[] { target });
                lnk.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod,
                    null, lnk, null);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the process exit code and decodes its output with the encoding
        /// Printing.OemEncoding supplies.
        /// </summary>
        public static int Run(string exe, string args, out string output)
        {
            return Printing.RunProcess(exe, args, Printing.OemEncoding(), out output);
        }
    }

    // ──────────── FTP 스캔 (복합기 → FTP 전용 폴더) ────────────

    class FtpScanResult
    {
        /// <summary>
        /// True when EnsureUser created the account during this run; false when an existing account
        /// was reused.
        /// </summary>
        public bool UserCreated;
        /// <summary>
        /// Follow-up messages for the user, such as restart needed, manual firewall step, missing
        /// shortcut or existing password. These do not stop setup.
        /// </summary>
        public List<string> Notes = new List<string>();
    }

    static class FtpScan
    {
        /// <summary>
        /// Site name this code creates, and the name it uses to recognise its own site in the
        /// appcmd listing.
        /// </summary>
        public const string SiteName = "MELTATRAScan";
        /// <summary>
        /// Passive data-channel range of 101 ports, written both to the server's firewallSupport
        /// setting and to the inbound firewall rule.
        /// </summary>
        private const int PasvLow = 50000;
        private const int PasvHigh = 50100;
        /// <summary>
        /// Fixed rule name, so each run can delete the previous rule before adding a new one.
        /// </summary>
        private const string FwRule = "MELTATRA FTP Scan";

        /// <summary>
        /// appcmd.exe under the inetsrv system folder; whether it exists is one of the two tests
        /// for an installed FTP feature.
        /// </summary>
        private static string AppCmd
        {
            get { return Path.Combine(Printing.SysPath("inetsrv"), "appcmd.exe"); }
        }

        /// <summary>
        /// Case-insensitive match against every installed service name; used for ftpsvc and W3SVC.
        /// </summary>
        private static bool ServiceExists(string name)
        {
            foreach (var s in ServiceController.GetServices())
            {
                if (s.ServiceName.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // 인용부호로 감싸 appcmd 인자로
        private static string Q(string s) { return "\"" + (s ?? "").Replace("\"", "") + "\""; }

        // appcmd 실행 — 출력 반환, 실패 시 메시지로 중단
        private static string AppCmdRun(string args, bool must, string what)
        {
            // When must is true, a nonzero exit throws with the trimmed output in the message.
            // Otherwise a failure returns null, which callers test to detect a failed optional
            // command. Success returns the raw output.
            string output;
            int code = ScanCommon.Run(AppCmd, args, out output);
            if (code != 0 && must) throw new Exception(what + " 실패:\r\n" + output.Trim());
            return code == 0 ? output : null;
        }

        /// <summary>
        /// Returns RunCore's result unchanged. Exceptions from RunCore carry messages meant for the
        /// user and are not caught here.
        /// </summary>
        public static FtpScanResult Run(string path, string user, string pass, int port,
            bool shortcut, Action<string> log)
        {
            // FTP 서버 설정 작업을 직렬화
            return FtpServerManager.WithLock(() => RunCore(path, user, pass, port, shortcut, log));
        }

        /// <summary>
        /// Runs steps A to F in order: feature install, port-conflict check, folder/account/ACL,
        /// site configuration, service and firewall, then liveness check, shortcut and profile. An
        /// exception stops the run partway, so the account, ACL or site from earlier steps may
        /// already be in place.
        /// </summary>
        private static FtpScanResult RunCore(string path, string user, string pass, int port,
            bool shortcut, Action<string> log)
        {
            var result = new FtpScanResult();

            // The user name is placed inside single quotes within a double-quoted appcmd argument
            // in step D, so a quote would break that expression. A null user passes this check.
            if ((user ?? "").IndexOf('\'') >= 0 || (user ?? "").IndexOf('"') >= 0)
            {
                throw new Exception("계정 이름에 따옴표는 쓸 수 없어요.");
            }

            // A. Windows FTP 서버 기능 설치
            if (!ServiceExists("ftpsvc") || !File.Exists(AppCmd))
            {
                // Recorded before installing, so the web server that comes with the feature set is
                // stopped only if it was not present before.
                bool webExisted = ServiceExists("W3SVC");
                log("  Windows FTP 서버 기능 설치 중... (1~3분)");
                string output;
                // /All also enables the parent features, and /NoRestart leaves any reboot to the
                // user.
                const string feats = "/FeatureName:IIS-WebServerRole /FeatureName:IIS-FTPServer " +
                    "/FeatureName:IIS-FTPSvc /FeatureName:IIS-WebServerManagementTools " +
                    "/FeatureName:IIS-ManagementConsole";
                int dcode = ScanCommon.Run(Printing.SysPath("dism.exe"),
                    "/Online /Enable-Feature " + feats + " /All /NoRestart", out output);
                // Exit code 3010 means success with a restart pending, so it becomes a note. Any
                // other nonzero code aborts, showing at most the last 400 characters of output.
                if (dcode != 0 && dcode != 3010)
                {
                    throw new Exception("Windows FTP 서버 기능을 설치하지 못했어요. (코드 " + dcode +
                        ")\r\n" + Tail(output));
                }
                if (dcode == 3010)
                {
                    result.Notes.Add("FTP 기능 설치를 마치려면 PC를 다시 시작해야 할 수 있어요. 스캔이 안 되면 재부팅 후 다시 눌러 주세요.");
                }
                // Checked again because, even after a successful DISM run, ftpsvc or appcmd may be
                // missing until a restart.
                if (!ServiceExists("ftpsvc") || !File.Exists(AppCmd))
                {
                    throw new Exception("FTP 서버 기능이 설치되지 않았어요. PC를 다시 시작한 뒤 한 번 더 시도해 주세요.");
                }
                log("  FTP 서버 기능 설치 완료");
                // 설치와 함께 따라온 웹 서버(IIS)를 쓰지 않도록 한다
                if (!webExisted && ServiceExists("W3SVC"))
                {
                    // Set to manual start, then stopped, with sc.exe exit codes ignored. sc
                    // requires the space after "start=".
                    ScanCommon.Run(Printing.SysPath("sc.exe"), "config W3SVC start= demand", out output);
                    ScanCommon.Run(Printing.SysPath("sc.exe"), "stop W3SVC", out output);
                    log("  웹 서버(W3SVC)는 사용하지 않아 중지");
                }
            }
            else
            {
                log("  Windows FTP 서버 기능: 이미 설치됨");
            }

            // B. 기존 FTP 사이트 존재 여부(우리가 만든 사이트가 아닌 사이트는 건드리지 않는다)
            string listing = AppCmdRun("list site", false, "") ?? "";
            // A failed listing gives an empty string, which means no sites. The own-site test
            // comes first in the if/else, so our site on the same port is not reported as a
            // conflict. Any other line with an ftp binding on this port, such as ":21:" for port
            // 21, aborts and names that site from its first pair of double quotes.
            bool ours = false;
            foreach (string line in listing.Split('\n'))
            {
                if (line.IndexOf("\"" + SiteName + "\"", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ours = true;
                }
                else if (line.IndexOf("ftp/", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    line.IndexOf(":" + port + ":", StringComparison.Ordinal) >= 0)
                {
                    int q = line.IndexOf('"');
                    int q2 = q >= 0 ? line.IndexOf('"', q + 1) : -1;
                    string other = (q >= 0 && q2 > q) ? line.Substring(q + 1, q2 - q - 1) : "다른 FTP 사이트";
                    throw new Exception("이 PC에 이미 '" + other + "' FTP 사이트가 " + port +
                        "번 포트를 쓰고 있어요.\r\n기존 FTP 설정을 확인하거나 포트를 바꿔 주세요.");
                }
            }
            // Even with no conflicting site, anything that accepts a connection on the port within
            // 700 ms blocks setup. This check is skipped when our own site exists, since it may be
            // the one listening.
            if (!ours && Printing.TcpCheck("127.0.0.1", port, 700))
            {
                throw new Exception("기존 FTP 프로그램이 이미 " + port + "번 포트를 쓰고 있어요.\r\n" +
                    "그 프로그램을 끄거나 포트를 바꿔 주세요.");
            }

            // C. 폴더 + 전용 계정 + 폴더 권한
            if (!Directory.Exists(path))
            {
                // The folder and account are created before GrantModify, because the ACL rule
                // resolves the account by name.
                Directory.CreateDirectory(path);
                log("  폴더 생성: " + path);
            }
            result.UserCreated = ScanCommon.EnsureUser(user, pass, log, result.Notes);
            ScanCommon.GrantModify(path, user, log);

            // D. FTP 사이트 구성
            string binding = "ftp/*:" + port + ":";
            if (!ours)
            {
                AppCmdRun("add site /name:" + Q(SiteName) + " /bindings:" + binding +
                    " /physicalPath:" + Q(path), true, "FTP 사이트 만들기");
                log("  FTP 사이트 생성: " + SiteName + " (" + port + "번 포트)");
            }
            else
            {
                AppCmdRun("set vdir " + Q(SiteName + "/") + " /physicalPath:" + Q(path),
                    true, "FTP 폴더 변경");
                AppCmdRun("set site " + Q(SiteName) + " /bindings:" + binding,
                    true, "FTP 포트 변경");
                log("  기존 FTP 사이트 갱신: " + SiteName);
            }
            // SslAllow permits TLS on both channels without requiring it. Basic authentication
            // with local accounts is enabled and anonymous login is disabled.
            AppCmdRun("set site " + Q(SiteName) +
                " /ftpServer.security.ssl.controlChannelPolicy:SslAllow" +
                " /ftpServer.security.ssl.dataChannelPolicy:SslAllow" +
                " /ftpServer.security.authentication.basicAuthentication.enabled:true" +
                " /ftpServer.security.authentication.anonymousAuthentication.enabled:false",
                true, "FTP 로그인 방식 설정");
            // Appends an Allow rule with Read and Write for this user, committed to
            // applicationHost. For a user named scan the element is
            // [accessType='Allow',users='scan',permissions='Read, Write'].
            string grant = "set config " + Q(SiteName) + " /section:system.ftpServer/security/authorization" +
                " /+\"[accessType='Allow',users='" + user +
                "',permissions='Read, Write']\" /commit:apphost";
            // Null means the add failed. It is accepted only if the site's listed authorization
            // config already contains users="name" (case-insensitive); otherwise setup stops.
            if (AppCmdRun(grant, false, "") == null)
            {
                // 이미 있는 규칙이면 실패할 수 있다 → 있는지 확인 후 넘어간다
                string cur = AppCmdRun("list config " + Q(SiteName) +
                    " /section:system.ftpServer/security/authorization", false, "") ?? "";
                if (cur.IndexOf("users=\"" + user + "\"", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    throw new Exception("FTP 계정 권한 설정에 실패했어요.");
                }
            }
            log("  FTP 권한: " + user + " 읽기/쓰기");
            // Server-wide passive range, matching the firewall rule added in step E.
            AppCmdRun("set config /section:system.ftpServer/firewallSupport" +
                " /lowDataChannelPort:" + PasvLow + " /highDataChannelPort:" + PasvHigh + " /commit:apphost",
                true, "FTP 패시브 포트 설정");
            // The log directory is created before appcmd points the site's logging at it. Each
            // entry records date, time, client IP, user, method, path and FTP/Win32 status.
            Directory.CreateDirectory(FtpServerManager.LogDirectory);
            AppCmdRun("set site " + Q(SiteName) + " /ftpServer.logFile.enabled:true" +
                " /ftpServer.logFile.directory:" + Q(FtpServerManager.LogDirectory) +
                " /ftpServer.logFile.logExtFileFlags:Date,Time,ClientIP,UserName,Method,UriStem,FtpStatus,Win32Status",
                true, "FTP 수신 기록 설정");

            // E. 서비스 자동 시작 + 실행, 방화벽
            string o;
            // A failure to set automatic start is fatal, unlike the firewall and liveness steps,
            // which only add notes.
            if (ScanCommon.Run(Printing.SysPath("sc.exe"), "config ftpsvc start= auto", out o) != 0)
            {
                throw new Exception("FTP 서비스 자동 시작 설정 실패: " + o.Trim());
            }
            FtpServerManager.Start();
            // The delete result is ignored, so a rerun with a new port ends with a single rule.
            // The new rule allows inbound TCP from the local subnet on every profile; for port 21
            // it gets localport=21,50000-50100.
            ScanCommon.Run(Printing.SysPath("netsh.exe"), "advfirewall firewall delete rule name=" + Q(FwRule), out o);
            int fwCode = ScanCommon.Run(Printing.SysPath("netsh.exe"),
                "advfirewall firewall add rule name=" + Q(FwRule) +
                " dir=in action=allow protocol=TCP localport=" + port + "," +
                PasvLow + "-" + PasvHigh + " remoteip=localsubnet profile=any", out o);
            // A failed rule does not abort; the user is told to open the port by hand.
            if (fwCode == 0)
            {
                log("  방화벽: FTP " + port + ", " + PasvLow + "-" + PasvHigh +
                    " 허용 (같은 네트워크만)");
            }
            else
            {
                result.Notes.Add("방화벽에서 FTP(" + port + "번 포트)를 직접 허용해 주세요.");
            }

            // F. 응답 확인, 바로가기, 프로필 기록
            bool up = false;
            // Up to 10 attempts, each a connect with a 1000 ms timeout followed by an 800 ms pause
            // on failure. That totals about 18 seconds at most, and a server that never answers
            // only adds a note.
            for (int i = 0; i < 10 && !up; i++)
            {
                up = Printing.TcpCheck("127.0.0.1", port, 1000);
                if (!up) Thread.Sleep(800);
            }
            if (!up)
            {
                result.Notes.Add("FTP 서버 응답이 없어요. PC를 다시 시작한 뒤 확인해 주세요.");
            }
            else
            {
                log("  FTP 서버 응답 확인");
            }
            // The shortcut targets the folder path, so it is a .lnk unless the path starts with
            // "http".
            if (shortcut && !ScanCommon.Shortcut("스캔폴더", path))
            {
                result.Notes.Add("바탕화면 바로가기를 만들지 못했습니다.");
            }
            // Saved only after every fatal step has passed; folder, user and port are stored, the
            // password is not.
            new FtpProfile { Folder = path, User = user, Port = port }.Save(FtpProfile.FileName);
            return result;
        }

        /// <summary>
        /// Keeps the trimmed text, or only its last 400 characters behind "..." when longer. For
        /// example, 1000 characters become "..." followed by characters 600 to 999. Null gives an
        /// empty string.
        /// </summary>
        private static string Tail(string s)
        {
            s = (s ?? "").Trim();
            return s.Length > 400 ? "..." + s.Substring(s.Length - 400) : s;
        }
    }

    // ──────────── 스캔 드라이버 카탈로그 만들기 ────────────

    sealed class ScannerCatalogDialog : Form
    {
        /// <summary>
        /// Absolute catalog folder; package File values are relative to it.
        /// </summary>
        private readonly string root;
        private readonly ListBox list;
        private readonly TextBox brand, title, models;
        private readonly ComboBox x64, x32;
        private readonly Label status;
        private readonly Button save;
        /// <summary>
        /// Filled by Read's worker thread and read on the UI thread only after the Ui callback
        /// clears busy.
        /// </summary>
        private List<ScannerPackage> packages = new List<ScannerPackage>();
        /// <summary>
        /// Candidate installers for each package, keyed by relative path. Save rejects any chosen
        /// installer that is not listed for its package.
        /// </summary>
        private Dictionary<string, List<string>> candidates = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// loading stops Remember from copying control values while SelectPackage fills them; busy
        /// blocks closing while a worker thread runs.
        /// </summary>
        private ScannerPackage current;
        private bool loading, busy;

        /// <summary>
        /// Builds the fixed layout with save disabled. Read starts from Shown, so the window is
        /// visible before the folder scan begins.
        /// </summary>
        public ScannerCatalogDialog(string folder)
        {
            root = Path.GetFullPath(folder);
            Text = "스캔 드라이버 목록 만들기";
            ClientSize = new Size(800, 510);
            Font = Theme.F(9.5f);
            BackColor = Theme.Card;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            var desc = Theme.MakeLabel("폴더: " + root + "\r\n항목별 이름·지원 모델·설치 파일을 확인하고 저장하세요. 목록 JSON만 생성하며 드라이버를 실행하지 않습니다.",
                20, 18, Theme.F(9.5f), Theme.Muted); desc.AutoSize = false; desc.Size = new Size(760, 66); Controls.Add(desc);
            list = new ListBox { Location = new Point(20, 98), Size = new Size(300, 314) };
            list.SelectedIndexChanged += delegate { SelectPackage(); }; Controls.Add(list);
            brand = Input("제조사", 342, 98); title = Input("프로그램 이름", 342, 162); models = Input("지원 모델 / 안내", 342, 226);
            x64 = Choice("64비트 설치 파일", 342, 290); x32 = Choice("32비트 설치 파일 (없으면 비움)", 342, 354);
            status = Theme.MakeLabel("파일과 기존 목록을 읽는 중...", 20, 426, Theme.F(9.5f), Theme.Muted);
            status.AutoSize = false; status.Size = new Size(760, 38); Controls.Add(status);
            save = Theme.Primary("목록 저장", 20, 468, 300, 34); save.Enabled = false;
            save.Click += delegate { Save(); }; Controls.Add(save);
            var close = Theme.Secondary("닫기", 680, 468, 100, 34); close.Click += delegate { Close(); }; Controls.Add(close);
            // Cancelling the close while busy keeps the form alive for the worker's BeginInvoke
            // callback.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
            Shown += delegate { Read(); };
        }

        /// <summary>
        /// Adds a caption label and a text box 25 pixels below it, and returns the box.
        /// </summary>
        private TextBox Input(string name, int x, int y)
        {
            Controls.Add(Theme.MakeLabel(name, x, y, Theme.F(9.5f), Theme.Text));
            var box = new TextBox { Location = new Point(x, y + 25), Width = 438 };
            Controls.Add(box);
            return box;
        }

        /// <summary>
        /// DropDownList allows only the listed candidates; the wide drop-down fits long candidate
        /// names.
        /// </summary>
        private ComboBox Choice(string name, int x, int y)
        {
            Controls.Add(Theme.MakeLabel(name, x, y, Theme.F(9.5f), Theme.Text));
            var box = new ComboBox { Location = new Point(x, y + 25), Width = 438, DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 900 };
            Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Marshals work to the UI thread without waiting. It is skipped on a disposed form, and an
        /// InvalidOperationException from BeginInvoke, such as when the handle is gone, is
        /// swallowed.
        /// </summary>
        private void Ui(Action a)
        {
            if (IsDisposed || Disposing) return;
            try { BeginInvoke(a); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Copies control values into the current package. An empty selection becomes "", since
        /// Convert.ToString returns an empty string for null.
        /// </summary>
        private void Remember()
        {
            if (current == null || loading) return;
            current.Brand = brand.Text.Trim(); current.Title = title.Text.Trim(); current.Models = models.Text.Trim();
            current.Installer64 = Convert.ToString(x64.SelectedItem); current.Installer32 = Convert.ToString(x32.SelectedItem);
        }

        /// <summary>
        /// Saves the edits of the previously shown package before switching. Both combos get a
        /// blank first entry plus the new package's candidates, then select its stored installers;
        /// loading keeps these changes from being written back.
        /// </summary>
        private void SelectPackage()
        {
            Remember(); current = list.SelectedItem as ScannerPackage; loading = true;
            try
            {
                brand.Text = current == null ? "" : current.Brand; title.Text = current == null ? "" : current.Title;
                models.Text = current == null ? "" : current.Models;
                x64.Items.Clear(); x32.Items.Clear(); x64.Items.Add(""); x32.Items.Add("");
                if (current != null) { foreach (string c in candidates[current.File]) { x64.Items.Add(c); x32.Items.Add(c); } x64.SelectedItem = current.Installer64 ?? ""; x32.SelectedItem = current.Installer32 ?? ""; }
            }
            finally { loading = false; }
        }

        /// <summary>
        /// Worker thread. It loads existing scanner-catalog.json entries keyed by relative path; a
        /// duplicate key throws and fails the whole read. It then walks every file under root in
        /// sorted order, keeping .zip, .exe and .msi, and reuses a stored entry or creates
        /// defaults.
        /// </summary>
        private void Read()
        {
            busy = true;
            new Thread(delegate()
            {
                string error = null;
                try
                {
                    var existing = new Dictionary<string, ScannerPackage>(StringComparer.OrdinalIgnoreCase);
                    string old = Path.Combine(root, "scanner-catalog.json");
                    if (File.Exists(old)) foreach (ScannerPackage p in ScannerPackages.Parse(File.ReadAllBytes(old))) existing.Add(p.File, p);
                    foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(p => p))
                    {
                        string ext = Path.GetExtension(file).ToLowerInvariant();
                        if (ext != ".zip" && ext != ".exe" && ext != ".msi") continue;
                        // Relative path with forward slashes: root C:\pkg and file C:\pkg\a\b.zip
                        // give "a/b.zip".
                        string rel = file.Substring(root.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace('\\', '/');
                        ScannerPackages.Relative(rel); ScannerPackage item;
                        // Default brand is the first folder in upper case, e.g.
                        // "drivers/x/setup.exe" gives "DRIVERS". A file directly in root gets a
                        // placeholder brand instead.
                        if (!existing.TryGetValue(rel, out item)) item = new ScannerPackage { File = rel, Brand = rel.Contains("/") ? rel.Split('/')[0].ToUpperInvariant() : "제조사 확인", Title = Path.GetFileNameWithoutExtension(rel), Models = "제조사 지원 모델 확인 필요" };
                        // An .exe or .msi is its own only candidate; for a .zip,
                        // InstallerCandidates supplies the list.
                        var list64 = ScannerPackages.InstallerCandidates(file); if (ext != ".zip") list64 = new List<string> { rel };
                        candidates.Add(rel, list64);
                        // With exactly one candidate, any empty 64-bit or 32-bit installer field
                        // is filled with it.
                        if (list64.Count == 1) { if (string.IsNullOrEmpty(item.Installer64)) item.Installer64 = list64[0]; if (string.IsNullOrEmpty(item.Installer32)) item.Installer32 = list64[0]; }
                        packages.Add(item);
                    }
                }
                catch (Exception ex) { error = ex.Message; }
                // On error the partial list is dropped and only the message is shown. Otherwise
                // the first package is selected, and save is enabled only if at least one package
                // was found.
                Ui(delegate()
                {
                    busy = false;
                    if (error != null) { packages.Clear(); status.Text = "목록 읽기 실패: " + error; return; }
                    list.Items.AddRange(packages.ToArray()); if (list.Items.Count > 0) list.SelectedIndex = 0;
                    save.Enabled = packages.Count > 0; status.Text = packages.Count + "개 확인 · ZIP 안의 Setup 파일을 직접 지정하세요. 지원 모델은 제조사 안내에 맞춰 입력하세요.";
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// First checks every package: brand and title are required, plus at least one installer,
        /// since &amp;&amp; binds tighter than ||. Each chosen installer must be one of that
        /// package's candidates. The inputs are then disabled, and sizes and SHA-256 hashes are
        /// computed on a worker thread before the catalog is written.
        /// </summary>
        private void Save()
        {
            Remember();
            foreach (ScannerPackage p in packages)
            {
                if (string.IsNullOrEmpty(p.Brand) || string.IsNullOrEmpty(p.Title) || string.IsNullOrEmpty(p.Installer64) && string.IsNullOrEmpty(p.Installer32))
                { MessageBox.Show(this, p.File + "\r\n제조사·이름·설치 파일을 확인하세요."); return; }
                foreach (string file in new[] { p.Installer64, p.Installer32 })
                    if (!string.IsNullOrEmpty(file) && !candidates[p.File].Contains(file)) { MessageBox.Show(this, p.File + "\r\n설치 파일을 다시 선택하세요."); return; }
            }
            busy = true; save.Enabled = list.Enabled = brand.Enabled = title.Enabled = models.Enabled = x64.Enabled = x32.Enabled = false;
            status.Text = "파일 검증값 계산 중... NAS 파일이 크면 시간이 걸려요.";
            new Thread(delegate()
            {
                string result;
                try
                {
                    // Under resolves each relative path against root. Every file is read in full
                    // for hashing, which is why this runs off the UI thread.
                    foreach (ScannerPackage p in packages) { string file = ScannerPackages.Under(root, p.File); p.Size = new FileInfo(file).Length; p.Sha256 = ScannerPackages.Hash(file); }
                    ScannerPackages.Save(root, packages); result = "저장 완료 · scanner-catalog.json 생성. 프로그램에서 [목록 새로고침]을 누르세요.";
                }
                catch (Exception ex) { result = "저장 실패: " + ex.Message; }
                // Inputs are re-enabled after both success and failure, and the status shows the
                // outcome.
                Ui(delegate() { busy = false; save.Enabled = list.Enabled = brand.Enabled = title.Enabled = models.Enabled = x64.Enabled = x32.Enabled = true; status.Text = result; });
            }) { IsBackground = true }.Start();
        }
    }
}
