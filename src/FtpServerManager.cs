/*
 * Controls an IIS FTP site named MELTATRAScan: it reports the site's state, starts and stops it,
 * and lists received files from its logs. Start and Stop run under a machine-wide named mutex, so
 * only one process changes the FTP setup at a time. Site settings change through appcmd.exe under
 * inetsrv. The running state is read and switched through the IIS WritableAdminManager COM object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Automation;
using Microsoft.Win32;
using Microsoft.CSharp;
using System.Management;
using System.ServiceProcess;

namespace PrinterSetup {
    internal static class FtpServerManager {
        public static T WithLock<T>(Func<T> action) {
            using (Mutex mutex = new Mutex(false, @"Global\MELTATRASetup.FtpConfiguration")) {
                bool owned = false;
                try {
                    // A zero timeout means a held mutex makes this fail at once instead of
                    // waiting. An AbandonedMutexException still grants ownership, because the
                    // previous owner exited without releasing.
                    try { owned = mutex.WaitOne(0, false); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new Exception("다른 MELTATRA 프로그램에서 FTP 설정 중이에요. 완료 후 다시 시도해 주세요.");
                    return action();
                } finally {
                    // Release only when owned, since releasing a mutex this thread does not hold
                    // throws.
                    if (owned) mutex.ReleaseMutex();
                }
            }
        }
        public static string LogDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MELTATRASetup", "ftp-logs"); } }
        static string AppCmd { get { return Path.Combine(Printing.SysPath("inetsrv"), "appcmd.exe"); } }
        static string Execute(string args) {
            if (!File.Exists(AppCmd)) throw new Exception("FTP 서버가 아직 설치되지 않았어요.");
            string output;
            int code = ScanCommon.Run(AppCmd, args, out output);
            // A nonzero exit code becomes an exception carrying appcmd's trimmed output, so
            // callers never see a failed command's text as a result.
            if (code != 0) throw new Exception("FTP 서버 설정을 확인하지 못했어요: " + output.Trim());
            return output.Trim();
        }
        // appcmd는 사이트가 없으면 0이 아닌 코드로 끝납니다. 그때는 ""
        static string SiteId() {
            if (!File.Exists(AppCmd)) throw new Exception("FTP 서버가 아직 설치되지 않았어요.");
            string id;
            return ScanCommon.Run(AppCmd, "list site \"MELTATRAScan\" /text:id", out id) == 0 ? id.Trim() : "";
        }
        public static string Status() {
            if (!File.Exists(AppCmd)) return "FTP 서버: 설치 전";
            string id = SiteId();
            if (id.Length == 0) return "FTP 서버: 설정 전";
            // Passing null only reads the state. Any value other than 3 or 1 falls through to the
            // last message.
            int state = FtpOperation(null); // 3=Stopped, 1=Started
            if (state == 3) return "FTP 서버: 중지됨";
            if (state == 1) return "FTP 서버: 실행 중";
            return "FTP 서버: 상태 전환 중 / 확인 필요";
        }
        static int FtpOperation(string method) {
            Type adminType = Type.GetTypeFromProgID("Microsoft.ApplicationHost.WritableAdminManager");
            if (adminType == null) throw new Exception("Windows IIS 관리 기능이 필요해요.");
            dynamic admin = Activator.CreateInstance(adminType);
            try {
                admin.CommitPath = "MACHINE/WEBROOT/APPHOST";
                dynamic sites = admin.GetAdminSection("system.applicationHost/sites", "MACHINE/WEBROOT/APPHOST").Collection;
                for (int i = 0; i < (int)sites.Count; i++) {
                    dynamic site = sites.Item(i);
                    // The name match ignores case, and the first matching site wins.
                    if (string.Equals(Convert.ToString(site.GetPropertyByName("name").Value), "MELTATRAScan", StringComparison.OrdinalIgnoreCase)) {
                        dynamic ftp = site.ChildElements.Item("ftpServer");
                        // The named method runs before the state is read, so the returned state
                        // reflects the change.
                        if (method != null) ftp.Methods.Item(method).CreateInstance().Execute();
                        return Convert.ToInt32(ftp.GetPropertyByName("state").Value);
                    }
                }
                throw new Exception("먼저 MELTATRA FTP 스캔 폴더를 만들어 주세요.");
            } finally {
                // Runs in the finally block, so the COM object is released even when no site
                // matches and the exception is thrown.
                Marshal.FinalReleaseComObject(admin);
            }
        }
        public static void Start() { WithLock<object>(delegate { StartCore(); return null; }); }
        static void StartCore() {
            if (SiteId().Length == 0) throw new Exception("먼저 스캔 폴더를 만들어 주세요.");
            using (ServiceController svc = new ServiceController("ftpsvc")) {
                // A stopping service is given up to 20 seconds to stop before it is started. It is
                // started only when Stopped, because starting a running service throws. If a wait
                // times out, an exception propagates.
                if (svc.Status == ServiceControllerStatus.StopPending)
                    svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                if (svc.Status == ServiceControllerStatus.Stopped) svc.Start();
                svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            }
            // Auto-start is set so the site follows the service, then it is started only if its
            // state is not already 1.
            Execute("set site \"MELTATRAScan\" /ftpServer.serverAutoStart:true");
            if (FtpOperation(null) != 1) FtpOperation("Start");
        }
        public static void Stop() { WithLock<object>(delegate { StopCore(); return null; }); }
        static void StopCore() {
            if (SiteId().Length == 0) throw new Exception("MELTATRA FTP 서버가 없어요.");
            Execute("set site \"MELTATRAScan\" /ftpServer.serverAutoStart:false");
            // Auto-start is turned off first so the site stays down, then it is stopped only if
            // its state is not already 3.
            if (FtpOperation(null) != 3) FtpOperation("Stop");
        }
        public static string History() {
            int site;
            // SiteId returns an empty string when the site is missing, so the parse fails and this
            // throws.
            if (!int.TryParse(SiteId(), out site))
                throw new Exception("MELTATRA FTP 서버가 없어요.");
            // For example, site id 2 gives the folder ftp-logs\FTPSVC2.
            string dir = Path.Combine(LogDirectory, "FTPSVC" + site);
            List<FtpReceipt> receipts = new List<FtpReceipt>();
            if (Directory.Exists(dir)) {
                // Only the seven most recently written log files are read.
                foreach (string file in Directory.GetFiles(dir, "*.log").OrderByDescending(delegate(string f) { return File.GetLastWriteTimeUtc(f); })
                        .Take(7)) {
                    // The sharing flags let the file be read while the FTP service still has it
                    // open for writing.
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (StreamReader reader = new StreamReader(stream)) {
                        receipts.AddRange(FtpReceipt.Parse(reader));
                    }
                }
            }
            if (receipts.Count != 0)
                return string.Join("\r\n", receipts.OrderByDescending(delegate(FtpReceipt r) { return r.Utc; }).Take(100).Select(delegate(FtpReceipt r) { return r.Utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "  " + r.Client + "  " + r.File; }));
            return "성공한 FTP 파일 수신 기록이 아직 없어요.\r\n서버의 로그 기록에는 시간이 걸릴 수 있어요.";
        }
    }
}
