/*
 * Runs the scanner driver dialog and the installer launch behind it. ScannerNasDialog loads a
 * catalog on a background thread from the first server in Settings.ScannerServerUrls that answers.
 * It filters the entries by brand and search text. On install it hands the selected package to
 * ScannerPackages.Prepare, which downloads and verifies it. The result goes to
 * ScannerInstaller.StartInfo. Launch waits until WindowsInstallerBusy reports no Windows Installer
 * mutex held, then the installer's exit code is turned into a message. Worker threads reach the
 * controls only through Ui, and the busy flag blocks reload, install and closing until a worker
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace PrinterSetup
{
    // EXE and MSI installers are checked by their MZ/OLE2 magic bytes.
    // MSI runs via msiexec; both open through the shell.
    internal static class ScannerInstaller
    {
        /// <summary>
        /// Checks the global name first, then the session-local one. A mutex that exists but cannot
        /// be taken with a zero timeout means another install holds it, so the method returns true.
        /// A mutex that was acquired is released at once. A name with no mutex is skipped. Access
        /// denial becomes an InvalidOperationException instead of a false "not busy".
        /// </summary>
        internal static bool WindowsInstallerBusy()
        {
            var names = new[] { @"Global\_MSIExecute", "_MSIExecute" };
            foreach (var name in names)
            {
                try
                {
                    // Synchronize is needed for WaitOne and Modify for ReleaseMutex, so both
                    // rights are requested.
                    using (var m = Mutex.OpenExisting(name,
                        System.Security.AccessControl.MutexRights.Modify | System.Security.AccessControl.MutexRights.Synchronize))
                    {
                        var owned = false;
                        try
                        {
                            // AbandonedMutexException means the wait did acquire a mutex whose
                            // owner ended, so it counts as owned and is released below.
                            try { owned = m.WaitOne(0); }
                            catch (AbandonedMutexException) { owned = true; }
                            // The return inside try still runs the finally block, but owned is
                            // false there, so nothing is released.
                            if (!owned) return true;
                        }
                        finally
                        {
                            if (owned)
                                m.ReleaseMutex();
                        }
                    }
                }
                catch (WaitHandleCannotBeOpenedException) { }
                catch (UnauthorizedAccessException)
                {
                    throw new InvalidOperationException("Windows 설치 상태를 조회할 권한이 없어요. 관리자 권한과 보안 정책을 확인하세요.");
                }
            }
            return false;
        }

        /// <summary>
        /// Polls check every intervalMs until it returns false. The timeout is only tested while
        /// still busy, and the sleep comes after it, so the real wait can pass timeoutMs by up to
        /// one interval. With the defaults that is about 240 polls of 500 ms before the exception.
        /// The status callback fires once when waiting starts and once when it ends.
        /// </summary>
        internal static void WaitForWindowsInstaller(
            Action<string> status, Func<bool> check = null, int timeoutMs = 120000, int intervalMs = 500)
        {
            // A caller-supplied check replaces the mutex probe, which lets the loop run without a
            // real installer.
            check = check ?? WindowsInstallerBusy;
            var watch = Stopwatch.StartNew();
            var waited = false;
            while (check())
            {
                if (!waited)
                {
                    status("다른 Windows 설치가 진행 중이라 기다리고 있어요. 프린터·스캔 설정은 계속할 수 있어요.");
                    waited = true;
                }
                if (watch.ElapsedMilliseconds >= timeoutMs)
                    throw new InvalidOperationException("다른 Windows 설치가 계속 진행 중이에요. 완료된 뒤 스캔 드라이버 설치를 다시 눌러 주세요.");
                Thread.Sleep(intervalMs);
            }
            // Nothing is reported when the first check was already false.
            if (waited) status("대기가 끝났어요. 제조사 설치 화면을 여는 중...");
        }

        /// <summary>
        /// The path ends up inside a quoted msiexec argument, so quotes and line breaks are
        /// refused. Files shorter than 8 bytes fail before any type test. The extension picks the
        /// type, and the leading bytes must match it.
        /// </summary>
        internal static ProcessStartInfo StartInfo(string path)
        {
            path = Path.GetFullPath(path);
            if (!File.Exists(path))
                throw new FileNotFoundException("설치 파일이 없어요. 파일을 다시 선택하세요.");
            if (path.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
                throw new ArgumentException("설치 파일 경로를 확인하세요.");
            var ext = Path.GetExtension(path).ToLowerInvariant();
            var magic = new byte[8];
            using (var fs = File.OpenRead(path))
                if (fs.Read(magic, 0, 8) < 8)
                    throw new InvalidDataException("설치 파일이 올바르지 않아요.");
            if (ext == ".exe")
            {
                if (magic[0] != 0x4D || magic[1] != 0x5A)
                    throw new InvalidDataException("EXE 형식이 아니에요.");
                // EXE files are started directly through the shell, with their own folder as the
                // working directory.
                return new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) };
            }
            if (ext == ".msi")
            {
                var ole = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
                for (var i = 0; i < 8; i++) if (magic[i] != ole[i])
                        throw new InvalidDataException("MSI 형식이 아니에요.");
                // msiexec is taken from the system directory rather than resolved through the
                // search path, and the installer path is passed quoted after /i.
                return new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/i \"" + path + "\"") { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) };
            }
            // Reached for any extension other than .exe or .msi, including none.
            throw new ArgumentException("제조사의 스캐너 설치 파일(EXE 또는 MSI)을 선택하세요.");
        }

        /// <summary>
        /// 3010, 1618 and 1602 are the standard Windows Installer codes for restart required,
        /// another install running, and user cancel. Any other code, for example 1603, gets the
        /// generic text with the number appended.
        /// </summary>
        internal static string ExitMessage(int code)
        {
            if (code == 3010) return "설치 프로그램에서 PC 재시작이 필요하다고 안내했어요. 재시작 후 확인하세요.";
            if (code == 0) return "설치 프로그램이 종료됐어요. [장치 새로고침] 후 실제 스캔을 확인하세요.";
            if (code == 1618) return "다른 Windows 설치가 진행 중이에요. 완료된 뒤 다시 시도하세요.";
            if (code == 1602) return "설치를 취소했어요.";
            return "설치 프로그램 종료 코드: " + code + ". 제조사 설치 화면과 안내를 확인하세요.";
        }
    }

    internal sealed class ScannerNasDialog : Form
    {
        private readonly MainForm shell;
        private readonly ListBox list;
        private readonly TextBox search;
        private readonly ComboBox brand;
        private readonly Label status;
        private readonly Label details;
        private readonly Button reload;
        private readonly Button install;
        /// <summary>
        /// Holds the whole catalog, while the ListBox shows only the filtered subset that Render
        /// builds from it.
        /// </summary>
        private List<ScannerPackage> packages = new List<ScannerPackage>();
        /// <summary>
        /// The server that supplied the current catalog, or null when none did. StartInstall
        /// refuses to run without it, so downloads come from the same server as the list.
        /// </summary>
        private string server;
        private bool busy;
        public bool IsWorking { get { return busy; } }

        /// <summary>
        /// The catalog is loaded on Shown rather than here, so the window appears before the
        /// network work starts.
        /// </summary>
        public ScannerNasDialog(MainForm owner)
        {
            shell = owner;
            Text = "NAS 스캔 드라이버 다운로드 · 설치"; ClientSize = new System.Drawing.Size(720, 550);
            BackColor = Theme.Card; Font = Theme.F(9.5f);
            StartPosition = FormStartPosition.CenterParent; MaximizeBox = MinimizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Controls.Add(Theme.MakeLabel("제조사 스캔 드라이버 선택", 24, 20, Theme.F(14f, System.Drawing.FontStyle.Bold), Theme.Text));
            var intro = Theme.MakeLabel("제조사·프로그램명으로 검색하고 지원 모델을 확인하세요.\r\n선택한 파일을 NAS에서 내려받아 확인한 뒤 제조사 설치 화면을 엽니다.", 24, 58, Theme.F(9.5f), Theme.Muted);
            intro.AutoSize = false; intro.Size = new System.Drawing.Size(670, 48); Controls.Add(intro);
            search = new TextBox { Location = new System.Drawing.Point(24, 114), Width = 422, BackColor = Theme.BrandLight };
            search.TextChanged += delegate { Render(); }; Controls.Add(search);
            brand = new ComboBox { Location = new System.Drawing.Point(460, 114), Width = 234, DropDownStyle = ComboBoxStyle.DropDownList };
            brand.Items.Add("전체 제조사"); brand.SelectedIndex = 0; brand.SelectedIndexChanged += delegate { Render(); }; Controls.Add(brand);
            list = new ListBox { Location = new System.Drawing.Point(24, 155), Size = new System.Drawing.Size(670, 230) };
            // The handler shows models, or fallback text, plus the file name and size in MB; for
            // example a Size of 52428800 shows as 50.0 MB. It uses details and install, which are
            // assigned later in this constructor but before any selection can happen.
            list.SelectedIndexChanged += delegate { var p = list.SelectedItem as ScannerPackage; details.Text = p == null ? "" : (p.Models ?? "제조사 지원 모델 확인 필요") + "\r\n파일: " + p.File + "  (" + (p.Size / 1048576.0).ToString("0.0") + " MB)"; install.Enabled = !busy && p != null; };
            Controls.Add(list);
            details = Theme.MakeLabel("", 24, 396, Theme.F(9.5f), Theme.Muted); details.AutoSize = false; details.Size = new System.Drawing.Size(670, 48); Controls.Add(details);
            status = Theme.MakeLabel("목록을 불러오는 중...", 24, 451, Theme.F(9.5f), Theme.Muted); status.AutoSize = false; status.Size = new System.Drawing.Size(670, 44); Controls.Add(status);
            reload = Theme.Secondary("목록 새로고침", 24, 502, 160, 34); reload.Click += delegate { LoadList(); }; Controls.Add(reload);
            install = Theme.Primary("다운로드 후 설치", 196, 502, 270, 34); install.Enabled = false; install.Click += delegate { StartInstall(); }; Controls.Add(install);
            var close = Theme.Secondary("닫기", 594, 502, 100, 34); close.Click += delegate { Close(); }; Controls.Add(close);
            // Closing is cancelled while busy, so the window stays open until the running download
            // or installer wait reports back.
            FormClosing += delegate (object s, FormClosingEventArgs e) { if (busy) { e.Cancel = true; MessageBox.Show(this, "다운로드 또는 설치 작업이 끝난 뒤 닫아주세요."); } };
            Shown += delegate { LoadList(); };
        }

        /// <summary>
        /// BeginInvoke queues the action without blocking the worker thread. The exception it
        /// throws when the window handle is gone is swallowed, and a disposed form is skipped
        /// outright.
        /// </summary>
        private void Ui(Action a)
        {
            if (IsDisposed || Disposing) return;
            try { BeginInvoke(a); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Also tells the owner window that the work state changed. Install is re-enabled only when
        /// an item is selected.
        /// </summary>
        private void SetBusy(bool b) { busy = b; if (shell != null) shell.UpdateWorkState(); reload.Enabled = search.Enabled = brand.Enabled = list.Enabled = !b; install.Enabled = !b && list.SelectedItem != null; }

        /// <summary>
        /// Brand index 0 stands for all brands. The search text is trimmed and matched
        /// case-insensitively as a substring of brand, title, models and file joined together. An
        /// empty search matches every entry, because IndexOf of an empty string returns 0.
        /// </summary>
        private void Render()
        {
            var selected = list.SelectedItem as ScannerPackage;
            list.Items.Clear();
            foreach (var pkg in packages)
            {
                var text = pkg.Brand + " " + pkg.Title + " " + pkg.Models + " " + pkg.File;
                if ((brand.SelectedIndex <= 0 || pkg.Brand == (string)brand.SelectedItem) && text.IndexOf(search.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                    list.Items.Add(pkg);
            }
            // Setting SelectedItem raises SelectedIndexChanged, which refills the details. When
            // the old item is filtered out, details and install are cleared by hand instead.
            if (selected != null && list.Items.Contains(selected)) list.SelectedItem = selected;
            else { details.Text = ""; install.Enabled = false; }
        }

        private void LoadList()
        {
            if (busy) return;
            // Clearing server here means install stays refused until a new catalog arrives.
            SetBusy(true); packages.Clear(); list.Items.Clear(); details.Text = ""; server = null;
            status.Text = "NAS 스캔 목록을 확인하는 중...";
            new Thread(delegate ()
            {
                List<ScannerPackage> result = null; string active = null;
                // Servers are tried in order. A failed download or a catalog that Parse rejects
                // moves on to the next server. If every server fails, result stays null.
                foreach (var candidate in Settings.ScannerServerUrls)
                    try { result = ScannerPackages.Parse(Downloader.DownloadBytes(candidate, "scanner-catalog.json")); active = candidate; break; } catch { }
                Ui(delegate ()
                {
                    server = active; packages = result ?? new List<ScannerPackage>();
                    brand.Items.Clear(); brand.Items.Add("전체 제조사");
                    foreach (var name in packages.Select(p => p.Brand).Distinct().OrderBy(n => n)) brand.Items.Add(name);
                    // Setting SelectedIndex already triggers Render through the brand handler; the
                    // explicit Render call follows SetBusy so the install state reflects the
                    // unlocked controls.
                    brand.SelectedIndex = 0; SetBusy(false); Render();
                    status.Text = result == null ? "NAS 목록에 연결하지 못했어요. 관리자 도구에서 스캔 목록을 만들고 폴더 읽기 권한을 확인하세요." : "스캔 프로그램 " + packages.Count + "개 · " + (Environment.Is64BitOperatingSystem ? "64" : "32") + "비트 PC / 설치 전 지원 모델을 확인하세요.";
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Needs both a selected package and a known server, then asks the user to confirm the
        /// model before any download.
        /// </summary>
        private void StartInstall()
        {
            var p = list.SelectedItem as ScannerPackage;
            if (p == null || server == null) return;
            if (MessageBox.Show(this, p.Title + "\r\n" + (p.Models ?? "지원 모델 확인 필요") + "\r\n\r\n사용하는 모델을 지원하는 파일이 맞나요?\r\n다운로드 뒤 제조사 설치 화면에서 진행합니다.", "설치 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The server is copied on the UI thread so the worker uses a fixed value.
            var source = server; SetBusy(true); status.Text = "다운로드 준비 중...";
            new Thread(delegate ()
            {
                string result;
                try
                {
                    // The lease spans download, verification, the installer wait and the launch,
                    // and is disposed even when one of them throws.
                    using (SetupLease.EnterScannerInstall())
                    {
                        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELTATRASetup", "scanner-cache");
                        var x64 = Environment.Is64BitOperatingSystem;
                        // Prepare calls this with the catalog-relative name and a local target
                        // path. Progress shows MB done, plus the total only when the total is
                        // positive.
                        var file = ScannerPackages.Prepare(p, cache, x64, delegate (string name, string dest)
                        {
                            Downloader.DownloadFile(source, name, dest, delegate (long done, long total) { Ui(delegate { status.Text = "다운로드 중 · " + (done / 1048576.0).ToString("0.0") + " MB" + (total > 0 ? " / " + (total / 1048576.0).ToString("0.0") + " MB" : ""); }); });
                            Ui(delegate { status.Text = "파일 검증 · 압축 해제 중..."; });
                        });
                        // The file is checked before waiting for Windows Installer, so a bad file
                        // fails without any wait.
                        var info = ScannerInstaller.StartInfo(file);
                        ScannerInstaller.WaitForWindowsInstaller(delegate (string message) { Ui(delegate { status.Text = message; }); });
                        Ui(delegate { status.Text = "제조사 설치 화면에서 진행해 주세요."; });
                        using (var process = Process.Start(info))
                        {
                            if (process == null) throw new InvalidOperationException("설치 화면을 열지 못했어요.");
                            // Blocks the worker until the installer exits; the dialog stays busy
                            // the whole time.
                            process.WaitForExit();
                            result = ScannerInstaller.ExitMessage(process.ExitCode);
                        }
                    }
                }
                catch (Exception ex) { result = "설치 중단: " + ex.Message; }
                if (shell != null) shell.Logger.Write("NAS 스캔 드라이버: " + p.Title + " / " + result);
                // Busy is cleared on the UI thread on every path, success or failure.
                Ui(delegate { SetBusy(false); status.Text = result; });
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// One catalog entry. Its ToString output is the text the ListBox displays.
    /// </summary>
    internal sealed class ScannerPackage
    {
        public string File { get; set; }
        public string Brand { get; set; }
        public string Title { get; set; }
        public string Models { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
        public string Installer64 { get; set; }
        public string Installer32 { get; set; }
        public override string ToString() { return Brand + " · " + Title; }
    }

    /// <summary>
    /// Root of the catalog JSON; Parse accepts only Version 1.
    /// </summary>
    internal sealed class ScannerPackageCatalog
    {
        public int Version { get; set; }
        public List<ScannerPackage> Packages { get; set; }
    }
}
