using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PrinterSetup.Tests
{
    public class ShellTests
    {
        // A range on loopback where no SNMP agent answers.
        const string EmptyRange = "127.0.1.";

        static IEnumerable<T> All<T>(Control root) where T : Control { return TestUi.All<T>(root); }

        static MainForm Open()
        {
            MainForm shell = new MainForm();
            shell.Show();
            // The range is set before the first DoEvents, so the newly shown window's pending
            // messages are pumped with that range already in place.
            All<TextBox>(shell.Install).First().Text = EmptyRange;
            Application.DoEvents();
            return shell;
        }

        /// <summary>
        /// The button is found by its caption, so changing that text breaks every test that uses
        /// Back; First throws if no such button exists.
        /// </summary>
        static Button Back(MainForm shell) { return All<Button>(shell).First(b => b.Text == "← 처음으로"); }

        [Fact]
        public void BothStartsStopAtTheGateAndTheCustomerEditionRefusesAdminAndASecondInstance()
        {
            // Both Main methods are non-public and static, so they are reached by reflection;
            // Invoke returns the boxed exit code.
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo ftp = typeof(StandaloneFtpProgram).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            List<object> codes = new List<object>();
            List<string> shown = TestUi.Answering(delegate
            {
                codes.Add(main.Invoke(null, new object[] { new[] { "/admin" } }));
                codes.Add(main.Invoke(null, new object[] { new string[0] }));
                // The FTP program's return value is not recorded, so four calls yield the three
                // codes asserted below.
                ftp.Invoke(null, null);
                // The named lease is held during this call and released right after it; only the
                // duplicate-instance message is expected for this call, so Main refuses the second
                // instance without also showing the gate.
                using (SetupLease.TryEnter(@"Local\LormeRia.Main")) codes.Add(main.Invoke(null, new object[] { new string[0] }));
            });
            const string gate = "배포용 비밀번호가 아직 설정되지 않았어요.\r\n대표님용 비밀번호 설정 도구로 배포 파일을 먼저 만들어 주세요.";
            Assert.Equal(new[] { "관리자 도구는 대표·직원용에서 사용할 수 있어요.", gate, gate, "PNR 프로그램이 이미 실행 중이에요. 열린 창을 확인해 주세요." }, shown);
            Assert.Equal(new object[] { 1, 1, 1 }, codes);
        }

        [Fact]
        public void HomeTilesOpenTheirViewsAndBackReturnsHome()
        {
            using (MainForm shell = Open())
            {
                HomeView home = All<HomeView>(shell).Single();
                Assert.True(home.Visible);
                Assert.False(Back(shell).Visible);
                // The entries are index-aligned with the tiles, so tile i must open views[i]; the
                // second tile's view is represented by the container of the single TabControl.
                Func<Control>[] views =
                {
                    () => shell.Install,
                    () => All<TabControl>(shell).Single().Parent,
                    () => All<FixView>(shell).Single(),
                    () => All<SupportView>(shell).Single(),
                };
                List<Tile> tiles = All<Tile>(home).ToList();
                Assert.Equal(4, tiles.Count);
                for (int i = 0; i < 4; i++)
                {
                    // TestUi.Click raises OnClick directly, so the tile reacts even if it is not
                    // focused.
                    TestUi.Click(tiles[i]);
                    Application.DoEvents();
                    Assert.True(views[i]().Visible);
                    Assert.False(home.Visible);
                    Back(shell).PerformClick();
                    Assert.True(home.Visible);
                }
                // Checks the tab captions and their order.
                Assert.Equal(new[] { "SMB 공유 폴더", "FTP", "BOX", "E-MAIL" },
                    All<TabControl>(shell).Single().TabPages.Cast<TabPage>().Select(p => p.Text));
            }
        }

        [Fact]
        public void WorkInProgressKeepsTheViewAndRefusesClosing()
        {
            // Not in a using block, because the test needs the form to survive a refused Close and
            // only be disposed by the second one.
            MainForm shell = Open();
            shell.OpenInstall();
            shell.Install.Busy = true;
            // Busy is set directly, so UpdateWorkState is called to make Back and navigation
            // reflect it; the checks below run only after that call.
            shell.UpdateWorkState();
            Assert.False(Back(shell).Enabled);
            // While busy, asking for home leaves the install view showing.
            shell.OpenHome();
            Assert.True(shell.Install.Visible);

            // The refusal comes as a message box that TestUi's timer answers; Single requires
            // exactly one such box.
            Assert.Equal("작업이 진행 중이에요. 끝난 뒤에 닫아 주세요.", TestUi.Answering(shell.Close).Single());
            Assert.False(shell.IsDisposed);

            shell.Install.Busy = false;
            shell.UpdateWorkState();
            Back(shell).PerformClick();
            Assert.True(All<HomeView>(shell).Single().Visible);
            // Closing a shown, non-modal form disposes it, which IsDisposed confirms.
            shell.Close();
            Assert.True(shell.IsDisposed);
        }

        [Fact]
        public void SupportReportListsThisPcAndTheStandInPrinterInTheSearchRange()
        {
            using (new StandIn("127.0.0.11", 9100, "stubs/snmp_agent.py 127.0.0.11 \"SINDOH D450\""))
            using (MainForm shell = Open())
            {
                All<TextBox>(shell.Install).First().Text = "127.0.0.";
                shell.OpenSupport();
                TextBox report = All<TextBox>(All<SupportView>(shell).Single()).Single();
                // Polls for up to 60 seconds while pumping events; the report text becomes the
                // failure message.
                Assert.True(TestUi.WaitFor(() => report.Text.Contains("검색 대역: "), 60000), report.Text);
                Assert.Contains("2. PC 이름 : " + Environment.MachineName, report.Text);
                Assert.Contains("검색된 복합기: 1대" + Environment.NewLine + "[01] SINDOH D450", report.Text);
                Assert.Contains("IP주소: 127.0.0.11", report.Text);
            }
        }

        // The install lock is re-entrant on one thread (InstallView takes it, Printing.Install again) and holds off another.
        [Fact]
        public void InstallLeaseIsReentrantAndHoldsOffAnotherThread()
        {
            ManualResetEvent entered = new ManualResetEvent(false);
            Thread other = new Thread(delegate() { using (SetupLease.EnterInstall()) entered.Set(); });
            using (SetupLease.EnterInstall())
            {
                // A nested enter on the same thread must return at once; a non-re-entrant lock
                // would hang here.
                using (SetupLease.EnterInstall()) { }
                other.Start();
                // The other thread must still be waiting after 500 ms while the outer lease is
                // held.
                Assert.False(entered.WaitOne(500));
            }
            // Once the outer lease is released, the other thread gets it within 5 seconds.
            Assert.True(entered.WaitOne(5000));
            other.Join();
        }

        // The standalone FTP program's window (StandaloneFtpProgram.Main: new MainForm(true)).
        [Fact]
        public void StandaloneFtpWindowHoldsOnlyTheFtpPanelAndRefusesAnEmptyPassword()
        {
            using (MainForm shell = new MainForm(true))
            {
                shell.Show();
                // Single throws unless the window holds exactly one top-level control, which must
                // be the FTP panel.
                FtpScanPanel ftp = (FtpScanPanel)shell.Controls.Cast<Control>().Single();
                // Only the path is filled; account and password stay empty, so the password check
                // is the one that fires.
                TestUi.Field<TextBox>(ftp, "txtPath").Text = Path.GetTempPath();
                Assert.Equal("스캔 계정과 4자 이상의 비밀번호를 확인해 주세요.",
                    TestUi.Answering(() => TestUi.Click(TestUi.Field<Button>(ftp, "btnRun"))).Single());
            }
        }
    }
}
