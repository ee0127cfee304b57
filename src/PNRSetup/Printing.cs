/*
 * Installs network printers for a job. It logs a ping and TCP 9100 reachability check, makes sure
 * the driver is present, creates one TCP/IP port per distinct port name, then adds a printer for
 * each option and applies its colour and duplex defaults. Driver packages are downloaded into a
 * shared cache, checked against the catalog's size and SHA-256, and extracted with path checks.
 * Each extracted folder gets a marker holding its hash, so later runs skip those steps. Driver
 * installation tries the Windows API, then pnputil, then printui.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;

namespace PrinterSetup
{
    class Printing
    {
        readonly Catalog _catalog;
        readonly Action<string> _log;
        readonly string _cacheDir;
        /// <summary>
        /// Installed driver names, compared case-insensitively. The set is read once here and
        /// extended after each successful install, so InstallCore skips drivers this instance has
        /// already handled.
        /// </summary>
        readonly HashSet<string> _drivers;

        /// <summary>
        /// Unlike Logger, there is no fallback here: a failure to create the cache folder
        /// propagates out of the constructor.
        /// </summary>
        public Printing(Catalog catalog, Action<string> log)
        {
            _catalog = catalog;
            _log = log;
            _cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PNRSetup\\cache");
            Directory.CreateDirectory(_cacheDir);
            _drivers = new HashSet<string>(Native.InstalledDrivers(), StringComparer.OrdinalIgnoreCase);
        }

        // ===================== 설치의 한 걸음 ====================

        public bool Install(PrinterJob job, Action<string> status, List<string> created, out string defaultName)
        {
            // Assigned before the try so the out parameter is set even when an exception is
            // caught.
            defaultName = null;
            try
            {
                // The install lease is held for the whole of InstallCore and released by using
                // even when it throws. Any exception becomes a logged failure and a false result.
                using (SetupLease.EnterInstall()) return InstallCore(job, status, created, ref defaultName);
            }
            catch (Exception ex)
            {
                _log("[오류] " + ex.Message);
                status("실패: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Failures after the driver step throw rather than return. Names already added to created
        /// stay there when a later option throws.
        /// </summary>
        bool InstallCore(PrinterJob job, Action<string> status, List<string> created, ref string defaultName)
        {
            _log("==============================");
            _log("설치: " + job.BaseName + " / " + job.Ip + " / 드라이버: " + job.Driver.Name);

            status("연결 확인 중...");
            bool ping = false;
            // Ping and the port check are diagnostics only: their results are logged and never
            // stop the install.
            try { ping = new Ping().Send(job.Ip, 1500).Status == IPStatus.Success; }
            catch { }
            bool p9100 = TcpOpen(job.Ip, 9100, 2000);
            _log("  ping: " + (ping ? "정상" : "없음") + ", 9100 포트: " + (p9100 ? "정상" : "응답 없음"));

            // 1) 드라이버가 이미 있으면 건너뜁니다
            if (!_drivers.Contains(job.Driver.Name))
            {
                string inf = PreparePackage(job.Driver, status);
                if (inf == null) return false;
                status("드라이버 설치 중... (1~2분 걸릴 수 있어요)");
                InstallDriver(job.Driver.Name, inf);
                _drivers.Add(job.Driver.Name);
            }
            else _log("  드라이버가 이미 설치되어 있습니다.");

            // 2) 포트를 만듭니다
            status("포트 만드는 중...");
            // Several options may map to the same port name; Distinct creates each port once.
            foreach (string port in job.Options.Select(option => job.PortFor(option)).Distinct())
                EnsurePort(port, job.Ip);

            // 3) 프린터를 만듭니다
            int count = 0;
            var noteList = new List<string>();
            foreach (var option in job.Options)
            {
                string pname = job.NameFor(option);
                status("프린터 추가 중... " + pname);
                // A printer with the same name aborts the job unless Replace is set; with Replace,
                // the old printer is deleted first.
                if (Native.PrinterExists(pname))
                {
                    if (!job.Replace) throw new Exception("같은 이름의 프린터가 이미 있습니다: " + pname);
                    DeletePrinter(pname);
                    _log("  기존 프린터 삭제: " + pname);
                }
                AddPrinter(pname, job.Driver.Name, job.PortFor(option));
                // Checks again after AddPrinter, so a printer that can't be found afterwards
                // counts as a failure.
                if (!Native.PrinterExists(pname))
                    throw new Exception("추가한 프린터를 확인하지 못했어요: " + pname);
                created.Add(pname);
                count++;
                // 만든 프린터에 컬러/흑백·단면/양면 옵션을 적용합니다
                string note = null;
                // Device defaults are touched only when the option sets colour or asks for a
                // duplex mode above zero. A failure here becomes a note instead of failing the
                // install.
                if (option.ColorSet || option.Duplex > 0)
                {
                    try { note = ApplyDevMode(pname, option.ColorSet, option.Color, option.Duplex); }
                    catch (Exception ex) { note = ex.Message; }
                }
                if (note != null)
                {
                    _log("  (주의) '" + pname + "' 인쇄 옵션: " + note);
                    noteList.Add(option.Label + " 옵션 확인 필요: " + note);
                }
                _log("  프린터 추가: " + pname + " (포트 " + job.PortFor(option) + ")");
                // If several options are marked default, the last one wins. Only the name is
                // returned; InstallCore doesn't make it the default.
                if (option.IsDefault) defaultName = pname;
            }

            string done = "설치 완료 · 프린터 " + count + "개";
            if (noteList.Count > 0) done += "  (확인 필요: " + string.Join(", ", noteList) + ")";
            status(done);
            return true;
        }

        // 드라이버 패키지를 준비합니다. SHA-256으로 받은 파일을 확인하고 압축을 풉니다.
        string PreparePackage(DriverEntry d, Action<string> status)
        {
            // The cache file and the extraction folder are both named after the package file, e.g.
            // 'abc.zip' gives cache\abc.zip and cache\abc\.
            string zip = Path.Combine(_cacheDir, Path.GetFileName(d.Package));
            string dir = Path.Combine(_cacheDir, Path.GetFileNameWithoutExtension(d.Package));
            PackageInfo meta = _catalog.PackageOf(d.Package);
            // The marker holds the hash the folder was extracted from. When it matches the catalog
            // hash, download, verification and extraction are all skipped.
            string marker = Path.Combine(dir, ".pnr_ok");
            string markHash = meta != null ? meta.Sha256 : "";
            bool ready = File.Exists(marker) &&
                         File.ReadAllText(marker).Trim().Equals(markHash, StringComparison.OrdinalIgnoreCase);
            if (!ready)
            {
                // A cached zip is reused only if it passes Verify; otherwise it is downloaded
                // again over the same path.
                if (!File.Exists(zip) || !Verify(zip, meta))
                {
                    _log("  다운로드: " + d.Package);
                    status("드라이버 다운로드 중...");
                    Downloader.DownloadFile(_catalog.ServerUrl, "packages/" + d.Package, zip,
                        (done, total) =>
                        {
                            // Falls back to the catalog size when the server reports no length.
                            // E.g. done 5242880 of total 10485760 gives 5242880*100/10485760 = 50,
                            // shown as '50% (5.0MB)'. Math.Min caps the value at 100.
                            if (total <= 0 && meta != null) total = meta.Size;
                            string mb = (done / 1048576.0).ToString("0.0") + "MB";
                            status(total > 0 ? "드라이버 다운로드 중... " + Math.Min(100, done * 100 / total) + "% (" + mb + ")"
                                             : "드라이버 다운로드 중... " + mb);
                        });
                    // A download that fails verification is deleted, so the next attempt starts
                    // fresh, and the install stops with an exception.
                    if (!Verify(zip, meta))
                    {
                        try { File.Delete(zip); } catch { }
                        throw new Exception("받은 드라이버 파일이 손상되었습니다 (크기/해시 불일치). 다시 시도해 주세요.");
                    }
                    _log("  파일 확인 완료 (크기·SHA-256)");
                }
                status("드라이버 압축 푸는 중...");
                // The old folder is removed so files from an earlier extraction don't linger. The
                // marker is written last, so an interrupted extraction leaves no marker and is
                // redone next time.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                SafeExtract(zip, dir);
                File.WriteAllText(marker, markHash);
            }

            // The catalog's INF path is resolved inside the folder and rejected if it lands
            // outside it. E.g. '../x.inf' resolves above dir, fails the prefix test and falls
            // through to the search below.
            string inf = d.InfPath.Length > 0 ? Path.GetFullPath(Path.Combine(dir, d.InfPath.Replace('/', '\\'))) : "";
            if (!inf.StartsWith(Path.GetFullPath(dir).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) inf = "";
            if (inf.Length == 0 || !File.Exists(inf))
            {
                // 지정한 INF가 없으면 모델명으로 INF를 찾습니다
                inf = null;
                // Takes the first INF anywhere under the folder that lists a model name equal to
                // the driver name, ignoring case. INFs that fail to parse are skipped.
                foreach (string f in Directory.GetFiles(dir, "*.inf", SearchOption.AllDirectories))
                {
                    try
                    {
                        List<string> names = InfTools.Read(f).ModelNames;
                        if (names.Any(n => n.Equals(d.Name, StringComparison.OrdinalIgnoreCase)))
                        { inf = f; break; }
                    }
                    catch { }
                }
                if (inf == null) throw new Exception("드라이버 패키지 안에서 '" + d.Name + "' INF를 찾지 못했습니다.");
            }
            _log("  INF: " + inf);
            return inf;
        }

        // 카탈로그에 적힌 크기와 SHA-256을 확인합니다
        public static bool Verify(string file, PackageInfo meta)
        {
            // Size is compared only when the catalog gives a positive size; the hash comparison
            // ignores case.
            if (meta == null || meta.Sha256.Length == 0) return true; // 해시가 없으면 확인하지 않음
            var fi = new FileInfo(file);
            if (meta.Size > 0 && fi.Length != meta.Size) return false;
            return Sha256(file).Equals(meta.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        public static string Sha256(string file)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(file))
            {
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static void SafeExtract(string zip, string dir)
        {
            // The trailing backslash makes the prefix test exact. With dir C:\cache\pkg, a target
            // in C:\cache\pkg2 does not start with C:\cache\pkg\ and is rejected.
            string full = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
            Directory.CreateDirectory(full);
            using (var za = ZipFile.OpenRead(zip))
            {
                foreach (var entry in za.Entries)
                {
                    // Each entry is resolved to a full path before the check, so '..' segments are
                    // collapsed. Any entry that resolves outside the folder aborts the whole
                    // extraction.
                    string target = Path.GetFullPath(Path.Combine(full, entry.FullName.Replace('/', '\\')));
                    if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("잘못된 경로가 들어 있는 압축 파일입니다: " + entry.FullName);
                    // Names ending in a slash are folder entries. For files, the parent folders
                    // are created first and existing files are overwritten.
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                        Directory.CreateDirectory(target);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
            }
        }

        // 드라이버를 설치합니다. 1) Windows API  2) pnputil  3) printui 순서로 시도합니다.
        void InstallDriver(string name, string inf)
        {
            string apiErr = null;
            // 1) Windows API: 드라이버 저장소에 넣고(SPAPI), 저장소에 있는 드라이버로 설치(winspool)
            try
            {
                var oemInf = new StringBuilder(520);
                uint size;
                // Copies the INF's package into the driver store. The destination INF name written
                // to oemInf is then used to find the store folder, which is what
                // InstallPrinterDriverFromPackage is given.
                if (!Native.SetupCopyOEMInf(inf, null, 1, 0, oemInf, (uint)oemInf.Capacity, out size, IntPtr.Zero))
                    throw Native.Win32Error("드라이버 저장소 등록 실패");
                var store = new StringBuilder(520);
                if (!Native.SetupGetInfDriverStoreLocation(oemInf.ToString(), IntPtr.Zero, null, store,
                                                           (uint)store.Capacity, out size))
                    throw Native.Win32Error("드라이버 저장소 위치 확인 실패");
                int rc = Native.InstallPrinterDriverFromPackage(null, store.ToString(), name, null, 0);
                if (rc != 0) throw new Exception("프린터 드라이버 설치 실패 (0x" + rc.ToString("X8") + ")");
                _log("  드라이버 설치 완료 (Windows API)");
                return;
            }
            catch (Exception ex)
            {
                // The API error is kept for the final message, because the fallbacks below report
                // no errors of their own.
                apiErr = ex.Message;
                _log("  " + ex.Message + " → 다른 방식으로 재시도");
            }

            string output;
            // pnputil's output and exit code are not examined. Success is judged by installing
            // from the package with no path given, or by finding the driver installed.
            RunProcess(SysPath("pnputil.exe"), "/add-driver \"" + inf + "\"", OemEncoding(), out output);
            int rc2 = Native.InstallPrinterDriverFromPackage(null, null, name, null, 0);
            if (rc2 == 0 || HasDriver(name))
            {
                _log("  드라이버 설치 완료 (pnputil)");
                return;
            }

            // printui is the last attempt; only the driver list decides whether it worked.
            RunProcess(SysPath("rundll32.exe"),
                    "printui.dll,PrintUIEntry /ia /m \"" + name + "\" /f \"" + inf + "\" /q", Encoding.Default, out output);
            if (HasDriver(name))
            {
                _log("  드라이버 설치 완료 (printui)");
                return;
            }

            throw new Exception("드라이버를 설치하지 못했습니다. " + apiErr + " / 이 Windows(" + (Environment.Is64BitOperatingSystem ? "64비트" : "32비트") + ")용 드라이버인지 확인해 주세요.");
        }

        /// <summary>
        /// Queries the system on each call instead of the cached set, so it sees drivers added by
        /// the external tools.
        /// </summary>
        static bool HasDriver(string name)
        {
            return Native.InstalledDrivers().Any(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        // 포트가 없으면 만듭니다 — 9100 포트, RAW, SNMP 사용 안 함
        void EnsurePort(string port, string ip)
        {
            // An existing port with this name is left untouched, even if its address differs from
            // ip.
            if (Native.Ports().Any(x => x.Equals(port, StringComparison.OrdinalIgnoreCase))) return;
            var scope = new ManagementScope(@"\\.\root\cimv2");
            scope.Options.EnablePrivileges = true;
            scope.Connect();
            using (var cls = new ManagementClass(scope, new ManagementPath("Win32_TCPIPPrinterPort"), null))
            using (var newPort = cls.CreateInstance())
            {
                newPort["Name"] = port;
                newPort["HostAddress"] = ip;
                newPort["PortNumber"] = (UInt32)9100;
                newPort["Protocol"] = (UInt32)1; // RAW
                newPort["SNMPEnabled"] = false;
                newPort.Put();
            }
            _log("  포트 생성: " + port);
        }

        static void AddPrinter(string name, string driver, string port)
        {
            var info = new Native.PRINTER_INFO_2();
            info.pPrinterName = name;
            info.pPortName = port;
            info.pDriverName = driver;
            // Uses the standard print processor and the RAW data type; the printer comment shows
            // the configured company name and phone.
            info.pPrintProcessor = "winprint";
            info.pDatatype = "RAW";
            info.pComment = Settings.CompanyName + " " + Settings.Phone;
            info.Priority = 1;
            IntPtr h = Native.AddPrinter(null, 2, ref info);
            if (h == IntPtr.Zero) throw Native.Win32Error("'" + name + "' 프린터 추가 실패");
            Native.ClosePrinter(h);
        }

        public static void DeletePrinter(string name)
        {
            // The handle is closed in finally whether or not DeletePrinter succeeds.
            IntPtr h = Native.OpenAdmin(name);
            try
            {
                if (!Native.DeletePrinter(h)) throw Native.Win32Error("'" + name + "' 기존 프린터 삭제 실패");
            }
            finally { Native.ClosePrinter(h); }
        }

        // 선택한 컬러/흑백·단면/양면 옵션을 적용합니다.
        static string ApplyDevMode(string name, bool setColor, bool color, short duplex)
        {
            // InstallCore treats a non-null result as a warning to log and report in the final
            // status.
            return PrintDefaults.Apply(new WindowsPrintDefaults(), name, setColor, color, duplex);
        }

        // 기본 프린터를 설정합니다
        public bool SetDefault(string name)
        {
            bool ok = MakeDefault(name);
            _log(ok ? "기본 프린터: " + name : "기본 프린터 설정 실패: " + name);
            return ok;
        }

        public static bool MakeDefault(string name)
        {
            // Windows가 기본 프린터를 자동으로 바꾸지 않도록 합니다
            try
            {
                using (Microsoft.Win32.RegistryKey k =
                    Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                        "Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows"))
                    if (k != null) k.SetValue("LegacyDefaultPrinterMode", 1, Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch { }
            // Success needs both the API call and a read-back showing this name as the default.
            // The registry step is best-effort, and its failure is ignored.
            return Native.SetDefaultPrinter(name) && Native.GetDefault().Equals(name, StringComparison.OrdinalIgnoreCase);
        }

        // ===================== 부가 기능 ====================

        // 테스트 페이지를 인쇄합니다
        public static void PrintTestPage(string name)
        {
            // Names containing a double quote are rejected, because the name is placed inside
            // quotes on the printui command line. The tool's exit code and output are ignored.
            if (name.IndexOf('"') >= 0) throw new ArgumentException("프린터 이름을 확인하세요.");
            string o;
            RunProcess(SysPath("rundll32.exe"), "printui.dll,PrintUIEntry /k /n \"" + name + "\"", Encoding.Default, out o);
        }

        public static bool TcpCheck(string ip, int port, int timeoutMs)
        {
            return TcpOpen(ip, port, timeoutMs);
        }

        // ===================== 내부 도구 모음 ====================

        static bool TcpOpen(string ip, int port, int timeoutMs)
        {
            try
            {
                using (var c = new TcpClient())
                {
                    // Waits at most timeoutMs; on timeout the using disposes the client,
                    // abandoning the pending connect. Refused or unreachable hosts throw from
                    // EndConnect and yield false.
                    IAsyncResult iar = c.BeginConnect(ip, port, null, null);
                    if (!iar.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                    c.EndConnect(iar);
                    return true;
                }
            }
            catch { return false; }
        }

        public static Encoding OemEncoding()
        {
            // pnputil output is decoded with the OEM code page of the current culture, falling
            // back to the default encoding if that code page isn't available.
            try { return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
            catch { return Encoding.Default; }
        }

        // 64비트 Windows의 32비트 프로세스에서는 Sysnative 경로를 사용합니다
        public static string SysPath(string exe)
        {
            string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Only a 32-bit process on 64-bit Windows has System32 redirected; the Sysnative alias
            // reaches the native tools.
            if (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem)
            {
                string sys64 = Path.Combine(Path.Combine(windir, "Sysnative"), exe);
                if (File.Exists(sys64)) return sys64;
            }
            return Path.Combine(Path.Combine(windir, "System32"), exe);
        }

        public static int RunProcess(string file, string args, Encoding enc, out string output)
        {
            var sb = new StringBuilder();
            var psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = enc;
            psi.StandardErrorEncoding = enc;
            // Output and error lines arrive on separate threads, so appends to the shared builder
            // are locked. Lines from both streams are merged in arrival order.
            var lk = new object();
            using (var p = new Process())
            {
                p.StartInfo = psi;
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lk) sb.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lk) sb.AppendLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // After the five-minute limit, the process is killed and -1 is returned with a
                // timeout text instead of its output.
                if (!p.WaitForExit(300000)) // 5분
                {
                    try { p.Kill(); } catch { }
                    output = "시간 초과 (" + Path.GetFileName(file) + ")";
                    return -1;
                }
                // The wait without a timeout also waits for the redirected streams to finish, so
                // no trailing lines are lost before output is read.
                p.WaitForExit();
                lock (lk) output = sb.ToString();
                return p.ExitCode;
            }
        }
    }
}
