/*
 * Covers the scan destinations one by one: SMB folder setup and its checks, the FTP connection
 * test and panel, SMTP sending, the box web test and utility button, a NAS package catalog with
 * hash checks, local folder rules, and the TWAIN package pick. Each test gets its own temp folder
 * and list of StandIns, which Dispose removes after the test. Network peers are StandIns started
 * on free ports; Windows-only steps (netapi32, accounts, msiexec) are expected to fail, and the
 * tests check how far each flow gets first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using PrinterSetup;
using Xunit;

namespace PrinterSetup.Tests
{
    /// <summary>
    /// xUnit builds one instance per test, so the constructor and Dispose bracket each test with
    /// its own folder and StandIns.
    /// </summary>
    public class ScanTests : IDisposable
    {
        readonly string tmp = Path.Combine(Path.GetTempPath(), "scantests_" + Guid.NewGuid().ToString("N"));
        readonly List<StandIn> stands = new List<StandIn>();

        public ScanTests() { Directory.CreateDirectory(tmp); }

        public void Dispose()
        {
            foreach (StandIn stand in stands) stand.Dispose();
            // Deletion errors are ignored so cleanup never fails a test that already passed.
            try { Directory.Delete(tmp, true); } catch { }
        }

        /// <summary>
        /// Registers each StandIn so Dispose stops it even when an assertion throws first.
        /// </summary>
        void Stand(string host, int port, string args) { stands.Add(new StandIn(host, port, args)); }

        [Fact]
        public void SmbScanFolder_MakesTheFolderThenStopsAtTheWindowsAccount()
        {
            string path = Path.Combine(tmp, "Scan");
            var log = new List<string>();
            // The folder is created and logged before the account step throws, so both are checked
            // after the exception.
            Exception ex = Assert.ThrowsAny<Exception>(() => ScanShare.Run(path, "scan", "scan", "pass1234", true, true, log.Add));
            Assert.StartsWith("스캔 계정을 준비하지 못했어요: ", ex.Message);
            Assert.True(Directory.Exists(path));
            Assert.Contains("  폴더 생성: " + path, log);
        }

        // The password, share-name and account checks come after the Windows share lookup, which fails here.
        [Fact]
        public void SmbPanel_RefusesANetworkPathAndStopsAtTheShareLookupHere()
        {
            var panel = new SmbScanPanel(null);
            Func<string, string, string> run = delegate(string path, string pass)
            {
                TestUi.Field<TextBox>(panel, "txtPath").Text = path;
                TestUi.Field<TextBox>(panel, "txtPass").Text = pass;
                // FirstOrDefault returns null if the panel showed no message.
                return TestUi.Answering(() => TestUi.Call(panel, "Run")).FirstOrDefault();
            };
            Assert.StartsWith("저장 폴더는 이 PC의 전체 경로로", run(@"\\server\scan", "pass1234"));
            // A two-character password still gets as far as the share lookup.
            Assert.Contains("netapi32", run(tmp, "12"));
        }

        [Fact]
        public void SmbPcCheck_ReportsAMissingFolderAndStopsAtTheShareHere()
        {
            string missing = Path.Combine(tmp, "none");
            Assert.Equal("저장 폴더(" + missing + ")가 없어요. [스캔 폴더 만들기]를 다시 눌러 주세요.",
                ScanTest.PcCheck("127.0.0.1", "scan", "scan", "pass1234", missing, delegate { }));
            // With the folder present, the check reaches the share step and reports it cannot
            // check the share.
            Assert.StartsWith("공유 폴더를 확인하지 못했어요: ", ScanTest.PcCheck("127.0.0.1", "scan", "scan", "pass1234", tmp, delegate { }));
        }

        // FtpConnectionTest on pyftpdlib, then as the FTP panel's [기존 FTP 연결 확인] runs it on this PC's first address:
        // a folder typed with a trailing separator and a port with a leading zero pass and open the next steps;
        // a saved profile that can't be read keeps its message in the server line.
        [Fact]
        public void FtpConnectionTest_WritesIntoTheFolderReportsAWrongPasswordAndOpensThePanelsNextSteps()
        {
            int port = StandIn.FreePort();
            // pyftpdlib runs with write access (-w) on the temp folder, with one account.
            Stand("127.0.0.1", port, "-m pyftpdlib -i 0.0.0.0 -p " + port + " -w -d " + tmp + " -u scan -P pass1234");
            // Null means the test file was written. The folder is empty afterwards, so the check
            // removes what it wrote.
            Assert.Null(FtpConnectionTest.Check("127.0.0.1", port, tmp, "scan", "pass1234", "/"));
            Assert.Empty(Directory.GetFiles(tmp));
            Assert.Equal("FTP 로그인 실패. 스캔 계정·비밀번호를 확인해 주세요.",
                FtpConnectionTest.Check("127.0.0.1", port, tmp, "scan", "wrong", "/"));
            using (var shell = new MainForm())
            {
                IntPtr handle = shell.Handle;
                var ftp = new FtpScanPanel(shell);
                TestUi.Field<ComboBox>(ftp, "cboServer").SelectedIndex = 1;
                // A trailing separator and, below, a port typed with a leading zero are both
                // accepted.
                TestUi.Field<TextBox>(ftp, "txtPath").Text = tmp + Path.DirectorySeparatorChar;
                TestUi.Field<TextBox>(ftp, "txtPass").Text = "pass1234";
                TestUi.Field<TextBox>(ftp, "txtPort").Text = "0" + port;
                TestUi.Call(ftp, "CheckExisting");
                var detail = TestUi.Field<Label>(TestUi.Field<object>(ftp, "stepFolder"), "detail");
                // The path box comes back on when the check ends; that is the signal to read the
                // step's detail.
                Assert.True(TestUi.WaitFor(() => TestUi.Field<TextBox>(ftp, "txtPath").Enabled));
                Assert.Equal("기존 FTP 로그인·선택한 저장 위치 확인 정상", detail.Text);
                Assert.True(TestUi.Field<Button>(ftp, "btnTest").Enabled);

                // FtpProfile.FileName is the real profile file, so its content is saved here and
                // restored or deleted in finally.
                string saved = File.Exists(FtpProfile.FileName) ? File.ReadAllText(FtpProfile.FileName) : null;
                Directory.CreateDirectory(Path.GetDirectoryName(FtpProfile.FileName));
                // A non-numeric port makes the profile unreadable.
                File.WriteAllText(FtpProfile.FileName, "<ftp><port>x</port></ftp>");
                try
                {
                    var fresh = new FtpScanPanel(shell);
                    TestUi.Call(fresh, "LoadServerProfile");
                    var server = TestUi.Field<Label>(fresh, "lblServer");
                    // WaitFor must stay false for the whole 1500 ms: the server line keeps the
                    // message and nothing overwrites it.
                    Assert.False(TestUi.WaitFor(() => server.Text != "FTP 저장 설정을 확인해 주세요.", 1500));
                }
                finally
                {
                    if (saved == null) File.Delete(FtpProfile.FileName);
                    else File.WriteAllText(FtpProfile.FileName, saved);
                }
            }
        }

        [Fact]
        public void SmtpTest_MailArrivesWithTheBodyAndAWrongPasswordIsALoginFailure()
        {
            int port = StandIn.FreePort();
            string box = Path.Combine(tmp, "mail");
            // The SMTP StandIn takes the host, port, account, password and mailbox folder, in that
            // order.
            Stand("127.0.0.1", port, "stubs/smtp_server.py" + " 127.0.0.1 " + port + " scan@test.local mailpw " + box);
            SmtpTest.Send("127.0.0.1", port, "없음", "scan@test.local", "mailpw", "scan@test.local", "to@test.local");
            string mail = File.ReadAllText(Directory.GetFiles(box)[0]);
            // The body starts at the first blank line, and removing the CRLFs joins the wrapped
            // base64 lines before decoding.
            string b64 = mail.Substring(mail.IndexOf("\r\n\r\n", StringComparison.Ordinal)).Replace("\r\n", "");
            string body = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            Assert.Contains("X-Rcpt: <to@test.local>", mail);
            Assert.StartsWith(Settings.CompanyName + " " + Settings.ProductName + " 스캔 메일 테스트입니다.", body);
            var ex = Assert.Throws<SmtpAuthException>(() =>
                SmtpTest.Send("127.0.0.1", port, "없음", "scan@test.local", "wrong", "scan@test.local", "to@test.local"));
            Assert.StartsWith("로그인 실패: 아이디/비밀번호를 확인하거나", ex.Message);
            // The failed login leaves only the first mail in the box.
            Assert.Single(Directory.GetFiles(box));
        }

        [Fact]
        public void BoxConnectionTest_AnswersForAWebAddressAndFailsForAClosedOne()
        {
            // http.server bound to .41 port 80; nothing listens at .42.
            Stand("127.0.0.41", 80, "-m http.server 80 --bind 127.0.0.41 --directory " + tmp);
            using (var shell = new MainForm())
            {
                IntPtr handle = shell.Handle;
                var panel = new BoxScanPanel(shell);
                Func<string, string> test = delegate(string ip)
                {
                    TestUi.Field<ComboBox>(panel, "cboIp").Text = ip;
                    TestUi.Click(TestUi.Field<Button>(panel, "btnRun"));
                    // The click starts the run; TestConnection is then called so the web check
                    // runs on the typed IP.
                    TestUi.Call(panel, "TestConnection");
                    var detail = TestUi.Field<Label>(TestUi.Field<object>(panel, "stepTest"), "detail");
                    // Waits up to 10 s for the detail to leave the in-progress text.
                    Assert.True(TestUi.WaitFor(() => detail.Text != "복합기 웹 응답 확인 중...", 10000));
                    return detail.Text;
                };
                Assert.StartsWith("복합기 웹 연결 정상.", test("127.0.0.41"));
                Assert.Equal("Error: ConnectFailure (Connection refused)", test("127.0.0.42"));  // the request's own error

                // [박스 유틸리티 설치·실행] (here: not on the server): another brand picked meanwhile does not turn the button
                // back on, and HP, which has no utility, keeps it off after the download ends.
                ComboBox brand = TestUi.Field<ComboBox>(panel, "cboBrand");
                Button tool = TestUi.Field<Button>(panel, "btnTool");
                // The only server is the .41 http.server, which serves the temp folder, so no
                // utility package is found.
                using (TestUi.Setting(nameof(Settings.ServerUrls), new List<string> { "http://127.0.0.41/" }))
                    Assert.StartsWith("신도리코 박스 유틸리티가 아직 준비되지 않았어요.", TestUi.Answering(delegate
                    {
                        TestUi.Click(tool);
                        // A brand picked while the download runs must not re-enable the button.
                        // The last brand in the list is then picked, and the wait is for the
                        // button text to return.
                        brand.SelectedIndex = 1;
                        Assert.False(tool.Enabled);
                        brand.SelectedIndex = brand.Items.Count - 1;
                        Assert.True(TestUi.WaitFor(() => tool.Text == "박스 유틸리티 설치·실행"));
                    }).Single());
                // HP, which has no utility, keeps the button off after the failed download ends.
                Assert.Equal("HP", brand.Text);
                Assert.False(tool.Enabled);
            }
        }

        [Fact]
        public void NasScannerCatalog_DownloadsAndVerifiesAndRefusesATamperedFile()
        {
            string root = Path.Combine(tmp, "nas");
            // Copies the stub catalog and its scanner folder into a private root that a fresh
            // http.server serves.
            Directory.CreateDirectory(Path.Combine(root, "scanner"));
            File.Copy(Path.Combine(StandIn.Root, "stubs/server/scanner-catalog.json"), Path.Combine(root, "scanner-catalog.json"));
            foreach (string f in Directory.GetFiles(Path.Combine(StandIn.Root, "stubs/server/scanner")))
                File.Copy(f, Path.Combine(root, "scanner", Path.GetFileName(f)));
            int port = StandIn.FreePort();
            Stand("127.0.0.1", port, "-m http.server " + port + " --bind 127.0.0.1 --directory " + root);
            string url = "http://127.0.0.1:" + port + "/", cache = Path.Combine(tmp, "cache");
            Action<string, string> download = delegate(string file, string dest) { Downloader.DownloadFile(url, file, dest, null); };

            List<ScannerPackage> list;
            // Nothing listens on port 1, so the dialog falls back to the second URL.
            using (TestUi.Setting(nameof(Settings.ScannerServerUrls), new List<string> { "http://127.0.0.1:1/", url }))
            using (var nas = new ScannerNasDialog(null))
            {
                nas.Show();
                ListBox shown = TestUi.Field<ListBox>(nas, "list");
                Assert.True(TestUi.WaitFor(() => shown.Items.Count == 2));
                list = shown.Items.Cast<ScannerPackage>().ToList();
            }
            // Find picks the TWAIN zip out of the two listed packages, while exe is the package
            // whose file ends in .exe.
            ScannerPackage exe = list.Find(p => p.File.EndsWith(".exe")), twain = KyoceraTwain.Find(list);
            Assert.Equal(2, list.Count);
            Assert.Equal("scanner/Kyocera_TWAIN_MA3500cifx.zip", twain.File);
            // Only checks that preparing the exe and building its start info do not throw.
            ScannerInstaller.StartInfo(ScannerPackages.Prepare(exe, cache, true, download));
            string setup = ScannerPackages.Prepare(twain, cache, true, download);
            // The zip is expanded in the cache, and the result points to the Setup.exe inside its
            // TWAIN folder.
            Assert.EndsWith(Path.Combine("expanded", "TWAIN", "Setup.exe"), setup);
            Assert.True(KyoceraTwain.LooksInstallShield(setup));

            string served = Path.Combine(root, exe.File);
            byte[] bytes = File.ReadAllBytes(served);
            // Flipping one bit keeps the size but changes the hash, so Prepare throws
            // InvalidDataException with the size-or-SHA256 message.
            bytes[bytes.Length - 2] ^= 1;
            File.WriteAllBytes(served, bytes);
            var ex = Assert.Throws<InvalidDataException>(() => ScannerPackages.Prepare(exe, cache, true, download));
            Assert.StartsWith("다운로드 파일의 크기 또는 SHA256이 다릅니다.", ex.Message);

            // [파일 선택] an MSI, [설치 시작]: msiexec is not here; the support log names the chosen file.
            string msi = Path.Combine(tmp, "drv.msi");
            File.WriteAllBytes(msi, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
            using (var shell = new MainForm())
            using (var dialog = new ScannerDriverDialog(shell))
            {
                TestUi.Field<TextBox>(dialog, "path").Text = msi;
                Label status = TestUi.Field<Label>(dialog, "status");
                // Yes answers the dialog's question; installer start then fails, as msiexec is
                // absent.
                TestUi.Answering(() => TestUi.Call(dialog, "StartInstaller"), null, DialogResult.Yes);
                Assert.True(TestUi.WaitFor(() => status.Text.StartsWith("설치 시작/확인 실패")));
                // The last line of the support log ends with the file name followed by the status
                // text shown.
                Assert.EndsWith("스캐너 설치: drv.msi / " + status.Text, File.ReadAllLines(shell.Logger.FilePath).Last());
            }
        }

        // A network path is the SMB panel test's case.
        [Fact]
        public void LocalScanSettings_RefusesADriveRootAndComparesFoldersByFullPath()
        {
            // The root of the temp path is a whole drive, which LocalPath refuses.
            string root = Path.GetPathRoot(tmp);
            Assert.StartsWith("드라이브 전체가 아니라", Assert.Throws<ArgumentException>(() => LocalScanSettings.LocalPath(root)).Message);
            string sub = Path.Combine(tmp, "Scan");
            // Equal although one path has a trailing separator, "x/.." and a different case
            // ("SCAN" against "Scan").
            Assert.True(LocalScanSettings.SamePath(sub + Path.DirectorySeparatorChar, Path.Combine(tmp, "x", "..", "SCAN")));
            Assert.False(LocalScanSettings.SamePath(sub, tmp));
        }

        // The MA3500 pick and an InstallShield setup are the NAS test's; these are the other outcomes.
        [Fact]
        public void KyoceraTwain_FallsBackToAnyKyoceraTwainAndTellsAPlainExe()
        {
            Func<string, string, ScannerPackage> pkg = delegate(string brand, string title) { return new ScannerPackage { Brand = brand, Title = title, File = title + ".zip" }; };
            ScannerPackage any = pkg("KYOCERA", "TWAIN Driver");
            // The earlier of the two TWAIN candidates is returned; the Canon TWAIN package is
            // skipped.
            Assert.Same(any, KyoceraTwain.Find(new List<ScannerPackage> { pkg("Canon", "TWAIN"), any, pkg("교세라", "TWAIN 2") }));
            Assert.Null(KyoceraTwain.Find(new List<ScannerPackage> { pkg("Canon", "ScanGear"), pkg("교세라", "WIA") }));

            string plain = Path.Combine(tmp, "plain.exe");
            // An exe that starts with "MZ" but has nothing else of an installer is not taken for
            // InstallShield.
            File.WriteAllBytes(plain, Encoding.ASCII.GetBytes("MZ plain setup"));
            Assert.False(KyoceraTwain.LooksInstallShield(plain));
        }
    }
}
