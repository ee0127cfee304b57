/*
 * Covers printer setup against StandIns: a Python http.server that serves driver packages and a
 * catalog from stubs/server, and SNMP agents that report a model. The install view adds printers
 * by IP or by scanning a prefix and matches drivers from the catalog that MainForm loads from the
 * first server that answers. It then fails at the spooler, which is absent. The driver list window
 * downloads and unpacks a package and refuses one whose SHA-256 differs from the catalog's. A unit
 * test pins down how Catalog.Match weighs model words.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PrinterSetup.Tests
{
    // Starts its own stand-ins: stubs/server over http.server on 127.0.0.1:8080, SNMP agents on 127.0.0.11/.12.
    public class PrinterTests
    {
        /// <summary>
        /// The trailing slash matters: Catalog.ServerUrl is compared to this exact string.
        /// </summary>
        const string Server = "http://127.0.0.1:8080/";

        /// <summary>
        /// http.server is bound to the loopback address only and serves the stubs/server directory
        /// on port 8080.
        /// </summary>
        static StandIn DriverServer() { return new StandIn("127.0.0.1", 8080, "-m http.server 8080 --bind 127.0.0.1 --directory stubs/server"); }

        /// <summary>
        /// Model and sysDescr are passed separately, so a sysDescr can carry extra text, such as a
        /// version or " /P", beyond the model name.
        /// </summary>
        static StandIn Printer(string ip, string model, string sysDescr)
        {
            return new StandIn(ip, 9100, "stubs/snmp_agent.py " + ip + " \"" + model + "\" --sysdescr \"" + sysDescr + "\"");
        }

        [Fact]
        public void InstallViewAddsByIpFindsTheStandInPrintersAndMatchesTheirDrivers()
        {
            // The "N" format gives 32 hex digits without dashes, so parallel runs never share a
            // folder.
            string dir = Path.Combine(Path.GetTempPath(), "printer-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // The servers come from settings.ini as the start reads it; the catalog loads from the first that answers.
                File.WriteAllText(Path.Combine(dir, Settings.FileName), "# stand-ins\nServerUrls = http://127.0.0.1:1/ ; " + Server + "\nHeroTitle = 프린터 설치를 \n");
                // Both settings are scoped to this using block around LoadOverrides, which changes
                // them globally.
                using (TestUi.Setting(nameof(Settings.ServerUrls), Settings.ServerUrls))
                using (TestUi.Setting(nameof(Settings.HeroTitle), Settings.HeroTitle))
                using (DriverServer())
                using (Printer("127.0.0.11", "SINDOH D450", "SINDOH D450 v1.02"))
                using (Printer("127.0.0.12", "Canon iR-ADV C3530", "Canon iR-ADV C3530 /P"))
                using (MainForm shell = new MainForm())
                {
                    // Overrides are loaded before Show, so the start reads them.
                    Settings.LoadOverrides(dir);
                    shell.Show();
                    Assert.True(TestUi.WaitFor(() => shell.Catalog != null));
                    Assert.Equal(Server, shell.Catalog.ServerUrl);
                    Assert.Equal("프린터 설치를 ", Settings.HeroTitle);  // the home banner draws HeroTitleBlue right after it
                    InstallView view = shell.Install;
                    TextBox range = TestUi.Field<TextBox>(view, "txtRange");
                    Label status = TestUi.Field<Label>(view, "lblStatus");
                    // Calls a private view method, waits until the view is no longer Busy, then
                    // returns the status line.
                    Func<string, string> run = delegate(string method)
                    {
                        TestUi.Call(view, method);
                        Assert.True(TestUi.WaitFor(() => !view.Busy));
                        return status.Text;
                    };

                    range.Text = "127.0.0.011";  // as a copier's panel shows it: decimal, not octal
                    Assert.Equal("127.0.0.11 추가: SINDOH D450", run("AddByIp"));
                    range.Text = "127.0.0.13";
                    // No agent answers at .13, so the row is added without a model and its driver
                    // is left for the user to choose.
                    Assert.Equal("127.0.0.13 에서 모델 정보를 받지 못했어요. 드라이버를 직접 골라 주세요.", run("AddByIp"));
                    range.Text = "127.0.0.";
                    // A range ending in "." scans that prefix and finds the two agents. The list
                    // below also keeps the .13 row added earlier: rows added by IP come first,
                    // then the scan results, which gives the order .11, .13, .12.
                    Assert.Equal("복합기 2대를 찾았어요. 설치할 복합기를 체크하세요.", run("Scan"));

                    Assert.Equal(new[] {
                        "127.0.0.11 SINDOH D450 / SINDOH D450 PCL6",
                        "127.0.0.13 알 수 없는 장치 / ⚠ 선택 필요",
                        "127.0.0.12 Canon iR-ADV C3530 / Canon iR-ADV C3530 UFR II" },
                        TestUi.Field<ListView>(view, "lv").Items.Cast<ListViewItem>()
                            .Select(i => i.SubItems[1].Text + " " + i.Text + " / " + i.SubItems[2].Text));


                    // [설치하기] reaches the Windows print spooler, which is not here: the view's own error status.
                    foreach (ListViewItem i in TestUi.Field<ListView>(view, "lv").Items) i.Checked = i.Index == 0;
                    // Only the first row is checked, so one install is attempted, and it fails at
                    // winspool.drv.
                    Assert.StartsWith("오류: winspool.drv", run("StartInstall"));

                    // A '"' in the printer name would break the test page's command line: refused with the other characters.
                    TestUi.Call(view, "ShowDetail", TestUi.Field<ListView>(view, "lv").Items[0].Tag);  // as selecting the row
                    TestUi.Field<TextBox>(view, "dName").Text = "사무실 \"2층\"";
                    Assert.EndsWith("프린터 이름을 확인해 주세요. (\\ , ! \" 는 쓸 수 없어요)",
                        TestUi.Answering(() => TestUi.Call(view, "StartInstall")).Single());
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        // MainForm's [드라이버 목록]: the row found by search downloads into the folder picked, unpacked; a package whose
        // SHA-256 is not the catalog's gives the window's message and leaves nothing.
        [Fact]
        public void DriverListWindowDownloadsTheChosenDriverUnpackedAndRefusesATamperedPackage()
        {
            // Not created here: download creates each named subfolder itself, and finally deletes
            // the folder only if it exists.
            string dir = Path.Combine(Path.GetTempPath(), "printer-tests-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (TestUi.Setting(nameof(Settings.ServerUrls), new List<string> { Server }))
                using (DriverServer())
                using (MainForm shell = new MainForm())
                {
                    shell.Show();
                    Assert.True(TestUi.WaitFor(() => shell.Catalog != null));
                    Button open = TestUi.All<Button>(shell).Single(b => b.Text == "드라이버 목록");
                    // Opens the driver list, searches "c3530", clicks download, and answers the
                    // folder picker with a fresh subfolder. It returns the messages shown while
                    // the button was disabled.
                    Func<string, List<string>> download = delegate(string name)
                    {
                        string folder = Directory.CreateDirectory(Path.Combine(dir, name)).FullName;
                        List<string> shown = null;
                        TestUi.Answering(open.PerformClick, list =>
                        {
                            TestUi.Field<TextBox>(list, "txtSearch").Text = "c3530";
                            Button button = TestUi.Field<Button>(list, "btnDownload");
                            shown = TestUi.Answering(delegate
                            {
                                TestUi.Click(button);
                                Assert.True(TestUi.WaitFor(() => button.Enabled));
                            }, picker =>
                            {
                                // The picker dialog wraps a FolderBrowserDialog in its private
                                // "owner" field, so the chosen path is set there.
                                TestUi.Field<FolderBrowserDialog>(picker, "owner").SelectedPath = folder;
                                picker.DialogResult = DialogResult.OK;
                            });
                            list.Close();
                        });
                        return shown;
                    };

                    // One message, naming a save folder inside the picked folder that is named
                    // after the package.
                    Assert.Contains("저장 위치: " + Path.Combine(dir, "good", "canon_iradv_c3530"), download("good").Single());
                    // Printing.SafeExtract joins with '\\' (Windows): here the unpacked INF's name carries them.
                    Assert.Single(Directory.GetFiles(Path.Combine(dir, "good"), "*CNLB0MA64.INF", SearchOption.AllDirectories));

                    // Replacing the catalog's expected hash means no download can match it.
                    shell.Catalog.PackageOf("canon_iradv_c3530.zip").Sha256 = new string('0', 64);
                    Assert.Equal("다운로드하지 못했어요.\r\n받은 파일이 손상되었어요. 다시 시도해 주세요.", download("bad").Single());
                    // The refused package leaves the picked folder empty, with no partial files or
                    // unpacked folders.
                    Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(dir, "bad")));
                }
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        [Fact]
        public void MatchComparesModelWordsWithoutTheBrandAndKeepsModelNumbersApart()
        {
            // Each entry has a brand and a full name that starts with a brand word; Match sees
            // only these three drivers.
            Catalog catalog = new Catalog { Drivers = new List<DriverEntry> {
                new DriverEntry { Brand = "SINDOH", Name = "SINDOH D450 PCL6" },
                new DriverEntry { Brand = "Kyocera", Name = "Kyocera ECOSYS MA3500cifx KX" },
                new DriverEntry { Brand = "Canon", Name = "Canon iR-ADV C3530 UFR II" } } };
            Func<string, string, string> match = delegate(string sys, string hr)
            {
                DriverEntry d = catalog.Match(new DeviceInfo { SysDescr = sys, HrDescr = hr });
                return d == null ? null : d.Name;
            };
            // The brand and generic words are in sysDescr and the model words in HrDescr, and the
            // Kyocera entry is still matched.
            Assert.Equal("Kyocera ECOSYS MA3500cifx KX", match("KYOCERA Document Solutions Printing System", "ECOSYS MA3500cifx"));
            // C3530i is not C3530: a model number with an extra letter gives no driver.
            Assert.Null(match("Canon iR-ADV C3530i", null));
            // Brand words alone, with an empty HrDescr, match nothing.
            Assert.Null(match("SINDOH Printer", ""));
        }
    }
}
