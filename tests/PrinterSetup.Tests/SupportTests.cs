using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PrinterSetup.Tests
{
    public class SupportTests
    {
        [Fact]
        public void RemoteHelpAndPrinterManagementSayTheVendorProgramIsMissing()
        {
            List<string> messages;
            // A single remote admin entry in name=id form is configured, so the menu has at least
            // one item to click.
            using (TestUi.Setting(nameof(Settings.RemoteAdminIds), new[] { "관리자1=viewer-a" }))
                messages = TestUi.Answering(delegate
                {
                    // The throwaway button only anchors the menu and is disposed together with it.
                    using (Button anchor = new Button())
                    {
                        RemoteAdminHelp.Menu(anchor).Items[0].PerformClick();
                        // A null owner is passed; each call is expected to show exactly one
                        // message box, in this order.
                        PrinterManagementInstaller.Open(null);
                    }
                });
            Assert.Equal(new[] { "원격 관리자 로그인 프로그램을 열지 못했어요.\r\n원격 관리자 로그인 프로그램을 찾지 못했어요.",
                "설치 프로그램을 열지 못했어요.\r\n프린터 관리 설치 파일을 찾지 못했어요." }, messages);
        }

        [Fact]
        public void CatalogBuilderListsExeAndZipAndWritesACatalogThatParses()
        {
            // A Guid-named temp folder keeps runs apart; it is not deleted afterwards.
            string folder = Path.Combine(Path.GetTempPath(), "scan-catalog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "canon"));
            File.WriteAllBytes(Path.Combine(folder, "canon", "ScanGear.exe"), new byte[] { 0x4D, 0x5A, 0, 0, 0, 0, 0, 0, 1, 2 });
            // The zip holds an installer in a subfolder plus a text file; the dialog must list the
            // zip as one package whose Installer64 is the entry's path inside it.
            using (ZipArchive zip = ZipFile.Open(Path.Combine(folder, "epson.zip"), ZipArchiveMode.Create))
            {
                using (StreamWriter w = new StreamWriter(zip.CreateEntry("EPSON Scan/Setup.exe").Open())) w.Write("MZ setup");
                using (StreamWriter w = new StreamWriter(zip.CreateEntry("readme.txt").Open())) w.Write("read me");
            }
            using (ScannerCatalogDialog dialog = new ScannerCatalogDialog(folder))
            {
                dialog.Show();
                ListBox list = TestUi.Field<ListBox>(dialog, "list");
                // Exactly two packages are expected, the exe and the zip, in the order checked
                // again after saving.
                Assert.True(TestUi.WaitFor(() => list.Items.Count == 2));
                Assert.Equal("EPSON Scan/Setup.exe", ((ScannerPackage)list.Items[1]).Installer64);

                // With an empty title, Save refuses: the message names the offending file by its
                // slash-separated relative path, and no catalog file is written.
                TestUi.Field<TextBox>(dialog, "title").Text = "";
                Assert.Equal("canon/ScanGear.exe\r\n제조사·이름·설치 파일을 확인하세요.", TestUi.Answering(() => TestUi.Call(dialog, "Save")).Single());
                Assert.False(File.Exists(Path.Combine(folder, "scanner-catalog.json")));

                TestUi.Field<TextBox>(dialog, "title").Text = "Canon ScanGear";
                TestUi.Call(dialog, "Save");
                Label status = TestUi.Field<Label>(dialog, "status");
                // Saving finishes asynchronously, so the status label is polled until it reports
                // completion.
                Assert.True(TestUi.WaitFor(() => status.Text.StartsWith("저장 완료")), status.Text);
            }
            // Saved entries keep relative, slash-separated paths; the zip's Sha256 must equal
            // ScannerPackages.Hash of the file.
            List<ScannerPackage> saved = ScannerPackages.Parse(File.ReadAllBytes(Path.Combine(folder, "scanner-catalog.json")));
            Assert.Equal(new[] { "canon/ScanGear.exe", "epson.zip" }, saved.Select(p => p.File));
            Assert.Equal("Canon ScanGear", saved[0].Title);
            Assert.Equal(ScannerPackages.Hash(Path.Combine(folder, "epson.zip")), saved[1].Sha256);

            // A file renamed only in case is still the saved entry (Windows names ignore case), its installer offered.
            File.Move(Path.Combine(folder, "canon", "ScanGear.exe"), Path.Combine(folder, "canon", "scangear.exe"));
            // The reopened dialog loads the saved catalog: the title survives the case-only
            // rename, and the x64 choices offer the path in its new case.
            using (ScannerCatalogDialog dialog = new ScannerCatalogDialog(folder))
            {
                dialog.Show();
                ListBox list = TestUi.Field<ListBox>(dialog, "list");
                Assert.True(TestUi.WaitFor(() => list.Items.Count == 2));
                Assert.Equal("Canon ScanGear", TestUi.Field<TextBox>(dialog, "title").Text);
                Assert.Contains("canon/scangear.exe", TestUi.Field<ComboBox>(dialog, "x64").Items.Cast<string>());
            }
        }

        [Fact]
        public void NasSourceZipsAreListedBySearchAndDownloadWhole()
        {
            // The first server URL points at port 1 on loopback; the list still fills with two
            // zips from the FTP server, so an unreachable server does not block the other.
            using (TestUi.Setting(nameof(Settings.ServerUrls), new List<string> { "http://127.0.0.1:1/", "ftp://127.0.0.2/server/" }))
            using (new StandIn("127.0.0.2", 21, "-m pyftpdlib -i 127.0.0.2 -p 21 -d stubs"))
            using (SourceZipForm form = new SourceZipForm())
            {
                form.Show();
                ListView list = TestUi.Field<ListView>(form, "list");
                Assert.True(TestUi.WaitFor(() => list.Items.Count == 2), TestUi.Field<Label>(form, "status").Text);
                // The search text filters at once, since Single runs without waiting; "d450"
                // leaves exactly one item.
                TestUi.Field<TextBox>(form, "search").Text = "d450";
                SourceZip file = (SourceZip)list.Items.Cast<ListViewItem>().Single().Tag;
                Assert.Equal("SINDOH", file.Brand);

                string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
                // The download must match the source file byte for byte, and no file with a .part
                // suffix may remain next to the target.
                Downloader.DownloadFile(file.Server, file.Path, target, null);
                Assert.Equal(File.ReadAllBytes(Path.Combine(StandIn.Root, "stubs", "pnrdriver-main", "SINDOH", file.Name)), File.ReadAllBytes(target));
                Assert.False(File.Exists(target + ".part"));
            }
        }
    }
}
