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
        const string Server = "http://127.0.0.1:8080/";

        static StandIn DriverServer() { return new StandIn("127.0.0.1", 8080, "-m http.server 8080 --bind 127.0.0.1 --directory stubs/server"); }

        static StandIn Printer(string ip, string model, string sysDescr)
        {
            return new StandIn(ip, 9100, "stubs/snmp_agent.py " + ip + " \"" + model + "\" --sysdescr \"" + sysDescr + "\"");
        }

        [Fact]
        public void InstallViewAddsByIpFindsTheStandInPrintersAndMatchesTheirDrivers()
        {
            List<string> saved = Settings.ServerUrls;
            Settings.ServerUrls = new List<string> { "http://127.0.0.1:1/", Server };
            try
            {
                using (DriverServer())
                using (Printer("127.0.0.11", "SINDOH D450", "SINDOH D450 v1.02"))
                using (Printer("127.0.0.12", "Canon iR-ADV C3530", "Canon iR-ADV C3530 /P"))
                using (MainForm shell = new MainForm())
                {
                    shell.Show();
                    Assert.True(TestUi.WaitFor(() => shell.Catalog != null));
                    Assert.Equal(Server, shell.Catalog.ServerUrl);
                    InstallView view = shell.Install;
                    TextBox range = TestUi.Field<TextBox>(view, "txtRange");
                    Label status = TestUi.Field<Label>(view, "lblStatus");
                    Func<string, string> run = delegate(string method)
                    {
                        TestUi.Call(view, method);
                        Assert.True(TestUi.WaitFor(() => !view.Busy));
                        return status.Text;
                    };

                    range.Text = "127.0.0.11";
                    Assert.Equal("127.0.0.11 추가: SINDOH D450", run("AddByIp"));
                    range.Text = "127.0.0.13";
                    Assert.Equal("127.0.0.13 에서 모델 정보를 받지 못했어요. 드라이버를 직접 골라 주세요.", run("AddByIp"));
                    range.Text = "127.0.0.";
                    Assert.Equal("복합기 2대를 찾았어요. 설치할 복합기를 체크하세요.", run("Scan"));

                    Assert.Equal(new[] {
                        "127.0.0.11 SINDOH D450 / SINDOH D450 PCL6",
                        "127.0.0.13 알 수 없는 장치 / ⚠ 선택 필요",
                        "127.0.0.12 Canon iR-ADV C3530 / Canon iR-ADV C3530 UFR II" },
                        TestUi.Field<ListView>(view, "lv").Items.Cast<ListViewItem>()
                            .Select(i => i.SubItems[1].Text + " " + i.Text + " / " + i.SubItems[2].Text));


                    // [설치하기] reaches the Windows print spooler, which is not here: the view's own error status.
                    foreach (ListViewItem i in TestUi.Field<ListView>(view, "lv").Items) i.Checked = i.Index == 0;
                    Assert.StartsWith("오류: winspool.drv", run("StartInstall"));
                }
            }
            finally { Settings.ServerUrls = saved; }
        }

        // The steps of DriverListForm's download: Downloader, Printing.Verify (size + SHA-256), Printing.SafeExtract.
        [Fact]
        public void DriverPackageDownloadIsVerifiedAndUnpackedAndAMismatchIsRefused()
        {
            string dir = Path.Combine(Path.GetTempPath(), "printer-tests-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (DriverServer())
                {
                    Catalog catalog = Catalog.Load(Server);
                    DriverEntry driver = catalog.Drivers.Single(d => d.Brand == "Canon");
                    PackageInfo meta = catalog.PackageOf(driver.Package);
                    string zip = Path.Combine(dir, driver.Package);
                    long last = 0;
                    Downloader.DownloadFile(catalog.ServerUrl, "packages/" + driver.Package, zip, delegate(long done, long total) { last = done; });
                    Assert.Equal(meta.Size, last);
                    Assert.True(Printing.Verify(zip, meta));
                    Printing.SafeExtract(zip, Path.Combine(dir, "canon"));
                    string inf = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Single(f => f.EndsWith("CNLB0MA64.INF"));
                    Assert.Equal(new[] { driver.Name }, InfTools.Read(inf, "ntamd64").ModelNames);

                    meta.Sha256 = new string('0', 64);
                    Assert.False(Printing.Verify(zip, meta));
                }
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        [Fact]
        public void MatchComparesModelWordsWithoutTheBrandAndKeepsModelNumbersApart()
        {
            Assert.Equal("CANONIRADVC3530P", Catalog.Norm(" Canon iR-ADV C3530 /P"));
            Assert.Equal("신도리코D450", Catalog.Norm("신도리코 d-450"));
            Catalog catalog = new Catalog { Drivers = new List<DriverEntry> {
                new DriverEntry { Brand = "SINDOH", Name = "SINDOH D4500 PCL6" },
                new DriverEntry { Brand = "SINDOH", Name = "SINDOH D450 PCL6" },
                new DriverEntry { Brand = "Kyocera", Name = "Kyocera ECOSYS MA3500cifx KX" },
                new DriverEntry { Brand = "Canon", Name = "Canon iR-ADV C3530 UFR II" } } };
            Func<string, string, string> match = delegate(string sys, string hr)
            {
                DriverEntry d = catalog.Match(new DeviceInfo { SysDescr = sys, HrDescr = hr });
                return d == null ? null : d.Name;
            };
            Assert.Equal("SINDOH D450 PCL6", match("SINDOH D450 v1.02", null));
            Assert.Equal("Kyocera ECOSYS MA3500cifx KX", match("KYOCERA Document Solutions Printing System", "ECOSYS MA3500cifx"));
            Assert.Equal("Canon iR-ADV C3530 UFR II", match(null, "Canon iR-ADV C3530"));
            Assert.Null(match("Canon iR-ADV C3530i", null));
            Assert.Null(match("SINDOH Printer", ""));
        }
    }
}
