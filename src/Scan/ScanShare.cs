using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PrinterSetup
{
    // SMB 스캔 폴더: 폴더 → 스캔 계정 → 공유 → 방화벽 → 구형 복합기 SMB 서명 → 바로가기
    internal static class ScanShare
    {
        /// <summary>
        /// The rule is removed and re-added by this name, so repeated runs do not stack duplicate
        /// rules. Renaming it would leave rules made under the old name in place.
        /// </summary>
        private const string FwRule = "MELTATRA SMB Scan";
        private const string SmbParams = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";

        /// <summary>
        /// The folder, account and share steps throw and abort the run. Failures in the firewall,
        /// signing and shortcut steps only add Notes, and the result is still returned.
        /// </summary>
        public static ScanShareResult Run(string path, string share, string user, string pass,
            bool shortcut, bool legacy, Action<string> log)
        {
            var result = new ScanShareResult { Path = path };
            Step("저장 폴더를 만들지 못했어요", delegate
            {
                // An existing folder is kept as is and is not logged.
                if (Directory.Exists(path)) return;
                Directory.CreateDirectory(path);
                log("  폴더 생성: " + path);
            });
            Step("스캔 계정을 준비하지 못했어요", delegate
            {
                // The account must exist before the folder permission and the share grant, because
                // both name it.
                result.UserCreated = ScanCommon.EnsureUser(user, pass, log, result.Notes);
                ScanCommon.GrantModify(path, user, log);
            });
            Step("공유 폴더를 만들지 못했어요", delegate
            {
                // An existing share is deleted and re-created, so its folder and grant follow the
                // current path and user. The delete's exit code is ignored; a failure shows up
                // when the add runs.
                string old = Native.SharePath(share), o;
                result.ShareExisted = old != null;
                if (old != null)
                {
                    ScanCommon.Run(Printing.SysPath("net.exe"), "share " + share + " /delete /y", out o);
                    log("  기존 공유 다시 만들기: " + share + (LocalScanSettings.SamePath(old, path) ? "" : " (이전 폴더 " + old + ")"));
                }
                // For example: share Scan="C:\Scan" /GRANT:scan,CHANGE /REMARK:"... 스캔". A
                // non-zero exit code turns net's output into the error message, and Step adds the
                // step name in front.
                if (ScanCommon.Run(Printing.SysPath("net.exe"), "share " + share + "=\"" + path + "\" /GRANT:" + user
                        + ",CHANGE /REMARK:\"" + Settings.CompanyName + " 스캔\"", out o) != 0)
                    throw new Exception(o.Trim());
                log("  공유: \\\\" + Environment.MachineName + "\\" + share + " (" + user + " 변경 권한)");
            });

            try
            {
                string o;
                // The exit code is ignored because the delete fails on a first run, when no rule
                // exists yet.
                ScanCommon.Run(Printing.SysPath("netsh.exe"), "advfirewall firewall delete rule name=\"" + FwRule + "\"", out o);
                // Inbound TCP 445 is allowed only from the local subnet, on every profile.
                if (ScanCommon.Run(Printing.SysPath("netsh.exe"), "advfirewall firewall add rule name=\"" + FwRule
                        + "\" dir=in action=allow protocol=TCP localport=445 remoteip=localsubnet profile=any", out o) != 0)
                    throw new Exception(o.Trim());
                log("  방화벽: 파일 공유 445 허용 (같은 네트워크만)");
            }
            catch (Exception ex)
            {
                log("  방화벽 설정 실패: " + ex.Message);
                result.Notes.Add("방화벽에서 파일 공유(445번 포트)를 직접 허용해 주세요.");
            }

            try
            {
                // CreateSubKey opens the key, or creates it if missing. Any failure, such as
                // missing rights, lands in the catch below.
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(SmbParams))
                {
                    // A missing value reads as 0, which means signing is not required.
                    bool required = Convert.ToInt32(k.GetValue("RequireSecuritySignature", 0)) != 0;
                    if (legacy && required)
                    {
                        // Signing is only ever switched off here and never switched back on; a run
                        // with legacy false only leaves a note.
                        k.SetValue("RequireSecuritySignature", 0, RegistryValueKind.DWord);
                        log("  SMB 서명 요구 해제 (구형 복합기 호환)");
                        result.Notes.Add("구형 복합기 호환을 위해 SMB 서명 요구를 해제했어요. PC를 다시 시작해야 적용돼요.");
                    }
                    else if (!legacy && required)
                        result.Notes.Add("이 PC는 SMB 서명을 요구해요. 구형 복합기가 로그인에 실패하면 [구형 복합기 수신 호환]을 켜고 다시 설정해 주세요.");
                }
            }
            catch (Exception ex)
            {
                // A failure is reported only when legacy was asked for. Otherwise the read was
                // just advisory.
                if (legacy) result.Notes.Add("SMB 서명 요구를 해제하지 못했어요: " + ex.Message);
            }

            if (shortcut && !ScanCommon.Shortcut("스캔폴더", path))
                result.Notes.Add("바탕화면 바로가기를 만들지 못했습니다.");
            return result;
        }

        /// <summary>
        /// The step name is prefixed to the message, and the original exception is kept as
        /// InnerException.
        /// </summary>
        private static void Step(string what, Action action)
        {
            try { action(); }
            catch (Exception ex) { throw new Exception(what + ": " + ex.Message, ex); }
        }
    }

    // [연결 테스트]의 PC 쪽: 폴더, 공유, 계정, 445 포트, 스캔 계정으로 공유 폴더에 시험 파일 쓰기
    internal static class ScanTest
    {
        /// <summary>
        /// Returns null when everything passes, otherwise the message for the first failed check.
        /// Checks run from local state to the network, and each one assumes the ones before it
        /// passed.
        /// </summary>
        public static string PcCheck(string pcIp, string share, string user, string pass, string path, Action<string> log)
        {
            if (!Directory.Exists(path)) return "저장 폴더(" + path + ")가 없어요. [스캔 폴더 만들기]를 다시 눌러 주세요.";
            string shared;
            int state;
            try { shared = Native.SharePath(share); }
            catch (Exception ex) { return "공유 폴더를 확인하지 못했어요: " + ex.Message; }
            if (shared == null) return "'" + share + "' 공유가 없어요. [스캔 폴더 만들기]를 다시 눌러 주세요.";
            if (!LocalScanSettings.SamePath(shared, path))
                return "'" + share + "' 공유가 다른 폴더(" + shared + ")를 가리켜요. [스캔 폴더 만들기]를 다시 눌러 주세요.";
            try { state = ScanCommon.CheckUser(user, pass); }
            catch (Exception ex) { return "스캔 계정을 확인하지 못했어요: " + ex.Message; }
            if (state == ScanCommon.UserNone) return "'" + user + "' 계정이 없어요. [스캔 폴더 만들기]를 다시 눌러 주세요.";
            if (state == ScanCommon.UserMismatch) return "'" + user + "' 계정 비밀번호가 입력한 것과 달라요. [스캔 폴더 만들기]로 맞춰 주세요.";
            // The port is tested before net use, so a blocked port gives the firewall hint instead
            // of a login error.
            if (!Printing.TcpCheck(pcIp, 445, 3000))
                return "이 PC의 파일 공유(445번 포트)에 연결되지 않아요. 방화벽과 네트워크 종류(개인)를 확인해 주세요.";

            // The share is reached by the PC's IP rather than its name, the same way the copier
            // reaches it.
            string unc = @"\\" + pcIp + @"\" + share, net = Printing.SysPath("net.exe"), o;
            // A GUID in the name keeps the test file from clashing with real scans or leftovers
            // from earlier runs.
            string name = "_meltatra_smb_test_" + Guid.NewGuid().ToString("N") + ".txt";
            try
            {
                // Any existing connection to this share is dropped first, because Windows refuses
                // a second connection to the same server with different credentials. The result is
                // ignored.
                ScanCommon.Run(net, "use " + unc + " /delete /y", out o);
                // Backslashes before a quote are doubled and the quote is escaped, and trailing
                // backslashes are doubled. For example, a"b\ becomes "a\"b\\", so the closing
                // quote stays intact.
                if (ScanCommon.Run(net, "use " + unc + " \"" + Regex.Replace(Regex.Replace(pass, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\" /user:" + Environment.MachineName + "\\" + user
                        + " /persistent:no", out o) != 0)
                    return "스캔 계정으로 공유 폴더에 로그인하지 못했어요: " + o.Trim();
                // Writing through the share and then finding the file in the local folder proves
                // both the share mapping and the write permission.
                File.WriteAllText(Path.Combine(unc, name), "MELTATRA SMB check");
                bool arrived = File.Exists(Path.Combine(path, name));
                // The test file is deleted before arrived is acted on, so it is not left behind
                // either way.
                File.Delete(Path.Combine(unc, name));
                if (!arrived) return "공유 폴더에 쓴 파일이 저장 폴더에 들어오지 않았어요. [스캔 폴더 만들기]를 다시 눌러 주세요.";
                log("  PC 점검: " + unc + " 로그인·파일 쓰기 정상");
                return null;
            }
            catch (Exception ex) { return "스캔 계정으로 공유 폴더에 파일을 쓰지 못했어요: " + ex.Message; }
            finally
            {
                // The connection is removed even after an early return, and errors here are
                // ignored.
                try { ScanCommon.Run(net, "use " + unc + " /delete /y", out o); } catch { }
            }
        }
    }

    // 스캔 저장 폴더는 이 PC의 전체 경로만 (네트워크·상대 경로·드라이브 전체 제외)
    internal static class LocalScanSettings
    {
        /// <summary>
        /// Returns the full path without a trailing separator, or throws ArgumentException with a
        /// message for the user.
        /// </summary>
        public static string LocalPath(string path)
        {
            const string msg = "저장 폴더는 이 PC의 전체 경로로 입력해 주세요. (예: C:\\Scan)\r\n네트워크 경로(\\\\PC\\공유)나 상대 경로는 쓸 수 없어요.";
            string p = (path ?? "").Trim(), full, root;
            // IsPathRooted also accepts "\Scan" and "C:Scan"; the root comparison below rejects
            // those.
            if (p.StartsWith(@"\\") || p.StartsWith("//") || !Path.IsPathRooted(p) || p.IndexOfAny(new[] { '"', '*', '?' }) >= 0
                || p.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                throw new ArgumentException(msg);
            try { full = Path.GetFullPath(p); root = Path.GetPathRoot(full); }
            catch (Exception) { throw new ArgumentException(msg); }
            // For "C:Scan" the typed root is "C:" but the full root is "C:\", so the path is
            // rejected.
            if (!string.Equals(Path.GetPathRoot(p), root, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException(msg);
            full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // For "C:\" the trimmed path is "C:" (2 characters), which is shorter than the root
            // "C:\" (3 characters), so a whole drive is refused.
            if (full.Length < root.Length) throw new ArgumentException("드라이브 전체가 아니라 그 안의 폴더를 지정해 주세요. (예: C:\\Scan)");
            if (!Directory.Exists(root)) throw new ArgumentException("'" + root + "' 드라이브를 찾을 수 없어요.");
            // A mapped network drive letter passes the checks above, so it is rejected here.
            if (new DriveInfo(root).DriveType == DriveType.Network)
                throw new ArgumentException("네트워크 드라이브(" + root + ")는 쓸 수 없어요. 이 PC의 폴더를 지정해 주세요.");
            return full;
        }

        /// <summary>
        /// The comparison ignores case and trailing separators, so "C:\Scan\" matches "c:\scan". A
        /// path GetFullPath cannot parse is compared as typed after trimming.
        /// </summary>
        public static bool SamePath(string a, string b)
        {
            return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
        }

        private static string Norm(string p)
        {
            p = (p ?? "").Trim();
            try { p = Path.GetFullPath(p); } catch { }
            return p.TrimEnd('\\', '/');
        }
    }
}
