/*
 * Guides the user through taking documents out of a multifunction printer's user box. The user
 * picks a manufacturer and a printer address, then presses the prepare button, which stores a URL
 * in _readyUrl and unlocks the buttons for opening the web page and testing the connection. Any
 * change of manufacturer or address text calls ResetReady, which clears that URL and relocks those
 * buttons, so a test always targets the address that was prepared. The printer-address list, the
 * connection test and the utility download all run on background threads and hand their results
 * back through _shell.UI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PrinterSetup
{
    // BOX 스캔: 복합기 안의 박스(사용자 박스)에 저장된 문서를 PC로 꺼냅니다.
    // 제조사별로 웹 화면이 달라 제조사를 먼저 고르게 하고, 안내 문구 + 제조원 유틸리티(있을 때만 서버 tools 에서 받음)로 안내합니다.
    internal class BoxScanPanel : ScanPanelBase
    {
        // 이름, 유틸리티 키(폴더 tools/box_{키}.zip), 웹 주소({ip} 치환), 제조사별 사용 방법
        static readonly string[][] Brands = new string[][] {
            new string[] { "신도리코", "sindoh", "http://{ip}/",
                "1. 웹 화면에서 [박스] 메뉴를 엽니다.\r\n2. 사용자 박스를 선택하고 박스 비밀번호를 넣습니다.\r\n3. 문서를 선택해 [다운로드] 합니다.\r\n\r\n※ 박스 유틸리티를 설치하면 PC에서 바로 꺼낼 수 있어요." },
            new string[] { "캐논", "canon", "http://{ip}/",
                "1. 원격 UI에 로그인합니다. (안 열리면 http://IP:8000)\r\n2. [박스에 접근] → 사용자 박스를 선택합니다.\r\n3. 파일을 선택해 PC로 내려받습니다.\r\n\r\n※ 박스 유틸리티를 설치하면 PC에서 바로 꺼낼 수 있어요." },
            new string[] { "교세라", "kyocera", "http://{ip}/",
                "1. Command Center RX에 접속합니다.\r\n2. [문서 박스] → [사용자 박스]를 엽니다.\r\n3. 문서를 선택해 [다운로드] 합니다.\r\n\r\n※ 관리자 로그인이 필요할 수 있어요." },
            new string[] { "후지필름(제록스)", "fujifilm", "http://{ip}/",
                "1. 인터넷 서비스(웹 화면)에 접속합니다.\r\n2. [스캔] 또는 [폴더/메일박스] 메뉴를 엽니다.\r\n3. 폴더를 선택해 문서를 내려받습니다.\r\n\r\n※ 박스 유틸리티를 설치하면 PC에서 바로 꺼낼 수 있어요." },
            new string[] { "HP", "hp", "http://{ip}/",
                "HP 복합기는 대부분 박스 기능이 없어요.\r\nSMB 또는 E-MAIL 스캔을 사용해 주세요." },
        };

        readonly ComboBox cboBrand, cboIp;
        readonly TextBox txtGuide;
        readonly Button btnWeb, btnTool, btnShort, btnRun, btnTest;
        readonly StepRow stepFolder, stepAbbr, stepTest;
        /// <summary>
        /// Holds the URL of the last successful preparation, or null when nothing has been prepared
        /// or the selection has changed since; TestConnection does nothing while it is null.
        /// </summary>
        string _readyUrl;

        public BoxScanPanel(MainForm shell) : base(shell)
        {
            Panel left = Theme.CardPanel(20, 4, 440, 466);
            Controls.Add(left);
            Panel right = Theme.CardPanel(476, 4, 504, 466);
            Controls.Add(right);

            left.Controls.Add(L("BOX 스캔 · 복합기 박스 문서 가져오기", 20, 18, Theme.F(13f, FontStyle.Bold), Theme.Text));
            left.Controls.Add(L("복합기 안의 박스에 저장된 스캔 문서를\r\nPC에서 꺼내 볼 수 있게 연결합니다.", 20, 50, Theme.F(9.5f), Theme.Muted));

            left.Controls.Add(L("제조사", 20, 108, Theme.F(9.5f, FontStyle.Bold), Theme.Text));
            cboBrand = new ComboBox(); cboBrand.DropDownStyle = ComboBoxStyle.DropDownList; cboBrand.Location = new Point(126, 104); cboBrand.Width = 296;
            foreach (string[] b in Brands) cboBrand.Items.Add(b[0]);
            // The index is set before the SelectedIndexChanged handler is attached, so UpdateGuide
            // does not run here, before txtGuide exists.
            cboBrand.SelectedIndex = 0;
            cboBrand.SelectedIndexChanged += (s, e) => UpdateGuide();
            left.Controls.Add(cboBrand);

            left.Controls.Add(L("복합기 IP", 20, 148, Theme.F(9.5f, FontStyle.Bold), Theme.Text));
            cboIp = new ComboBox(); cboIp.DropDownStyle = ComboBoxStyle.DropDown; cboIp.Location = new Point(126, 144); cboIp.Width = 296;
            left.Controls.Add(cboIp);
            left.Controls.Add(L("설치된 복합기 IP를 선택하거나 직접 입력하세요.", 126, 172, Theme.F(8.5f), Theme.Muted));

            btnWeb = Theme.Secondary("박스 웹 화면 열기", 20, 404, 226, 46);
            btnWeb.Font = Theme.F(10.5f, FontStyle.Bold);
            btnWeb.Enabled = false;
            btnWeb.Click += delegate { OpenWeb(); };
            right.Controls.Add(btnWeb);

            btnTool = Theme.Secondary("박스 유틸리티 설치·실행", 20, 214, 400, 42);
            btnTool.Font = Theme.F(10.5f, FontStyle.Bold);
            btnTool.Click += delegate { RunTool(); };
            left.Controls.Add(btnTool);

            btnShort = Theme.Secondary("바탕화면에 '복합기 박스' 바로가기 만들기", 20, 266, 400, 42);
            btnShort.Click += delegate
            {
                string u = Url();
                if (u == null) return;
                if (ScanCommon.Shortcut("복합기 박스", u)) MessageBox.Show(this, "바탕화면에 '복합기 박스' 바로가기를 만들었어요.", "안내");
                else MessageBox.Show(this, "바로가기를 만들지 못했어요.", "안내");
            };
            left.Controls.Add(btnShort);

            Button btnGuide = Theme.Secondary("제조사별 사용 방법 보기", 20, 318, 400, 42);
            btnGuide.Click += delegate { MessageBox.Show(this, txtGuide.Text, "박스 사용 방법"); };
            left.Controls.Add(btnGuide);

            left.Controls.Add(L("· 박스 비밀번호는 복합기 담당자에게 확인해 주세요.", 20, 376, Theme.F(9f), Theme.Muted));

            btnRun = Theme.Primary("박스 연결 준비", 20, 404, 400, 46);
            btnRun.Font = Theme.F(12f, FontStyle.Bold);
            // Preparation only validates the address and builds the URL; it sends no network
            // request.
            btnRun.Click += delegate
            {
                string u = Url();
                if (u == null) return;
                _readyUrl = u;
                stepFolder.Set(StepRow.Ok, "선택한 복합기: " + cboIp.Text.Trim() + "\r\n제조사: " + Cur[0], null);
                stepAbbr.Set(StepRow.Wait, "[박스 웹 화면 열기]에서 문서를 내려받으세요.", null);
                stepTest.Set(StepRow.Wait, "[연결 테스트]로 복합기 웹 응답을 확인해 주세요.", null);
                // The web and test buttons start disabled and are enabled only here, after Url()
                // has produced a valid address.
                btnWeb.Enabled = btnTest.Enabled = true;
            };
            left.Controls.Add(btnRun);

            right.Controls.Add(L("진행 상태", 20, 18, Theme.F(13f, FontStyle.Bold), Theme.Text));
            txtGuide = new TextBox();
            stepFolder = new StepRow("1", "박스 연결 준비", 20, 58);
            stepAbbr = new StepRow("2", "박스 문서 가져오기", 20, 150);
            stepTest = new StepRow("3", "연결 테스트", 20, 242);
            stepTest.DetailHeight = 120;
            foreach (StepRow s in new StepRow[] { stepFolder, stepAbbr, stepTest }) s.AddTo(right);
            stepFolder.Set(StepRow.Wait, "제조사·복합기 IP를 선택하고 [박스 연결 준비]를 누르세요.", null);
            stepAbbr.Set(StepRow.Wait, "복합기 박스 문서는 웹 화면에서 내려받습니다.", null);
            stepTest.Set(StepRow.Wait, "복합기 웹 응답을 확인합니다. 박스 인증·문서 수신은 직접 확인하세요.", null);
            btnTest = Theme.Secondary("연결 테스트", 258, 404, 226, 46);
            btnTest.Font = Theme.F(10.5f, FontStyle.Bold);
            btnTest.Enabled = false;
            btnTest.Click += delegate { TestConnection(); };
            right.Controls.Add(btnTest);

            // Editing the address by hand or picking it from the list both raise TextChanged, so
            // either one drops the prepared state.
            cboIp.TextChanged += delegate { ResetReady(); };
            UpdateGuide();
            // The printer-port query waits for Load, so the panel is drawn before the background
            // search fills the list.
            Load += delegate { LoadIps(); };
        }

        /// <summary>
        /// Math.Max guards against SelectedIndex being -1 when nothing is selected, falling back to
        /// the first row.
        /// </summary>
        string[] Cur { get { return Brands[Math.Max(0, cboBrand.SelectedIndex)]; } }

        void UpdateGuide()
        {
            txtGuide.Text = "\r\n[" + Cur[0] + "]\r\n\r\n" + Cur[3];
            // The text check keeps the button disabled while a download is running, so switching
            // manufacturer cannot start a second download of the utility.
            btnTool.Enabled = (Cur[1] != "hp") && btnTool.Text != "박스 유틸리티 받는 중...";
            ResetReady();
        }

        void ResetReady()
        {
            _readyUrl = null;
            // _readyUrl is cleared first; the early return only skips the step rows and buttons if
            // they have not been created yet.
            if (stepFolder == null) return;
            stepFolder.Set(StepRow.Wait, "제조사·복합기 IP를 선택하고 [박스 연결 준비]를 누르세요.", null);
            stepAbbr.Set(StepRow.Wait, "복합기 박스 문서는 웹 화면에서 내려받습니다.", null);
            stepTest.Set(StepRow.Wait, "복합기 웹 응답을 확인합니다. 박스 인증·문서 수신은 직접 확인하세요.", null);
            btnWeb.Enabled = btnTest.Enabled = false;
        }

        void TestConnection()
        {
            if (_readyUrl == null) return;
            string url = _readyUrl;
            // The manufacturer and address boxes are locked as well, because changing them would
            // call ResetReady while the test is still running.
            btnTest.Enabled = btnRun.Enabled = btnWeb.Enabled = false;
            cboBrand.Enabled = cboIp.Enabled = false;
            stepTest.Set(StepRow.Busy, "복합기 웹 응답 확인 중...", null);
            Thread t = new Thread(delegate ()
            {
                string error = null;
                try
                {
                    // A missing system proxy sends the request straight to the printer on the
                    // local network, and both timeouts cap each wait at 8 seconds. Any response
                    // that does not throw counts as success. GetResponse throws for error status
                    // codes, so a login-protected page that returns 401 is reported as a failure.
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Proxy = null; req.Timeout = 8000; req.ReadWriteTimeout = 8000;
                    using (WebResponse res = req.GetResponse()) { }
                }
                catch (Exception ex) { error = ex.Message; }
                _shell.UI(delegate
                {
                    stepTest.Set(error == null ? StepRow.Ok : StepRow.Fail, error ?? "복합기 웹 연결 정상.\r\n박스 인증·문서 다운로드는 웹 화면에서 직접 확인하세요.", null);
                    // Every control is re-enabled whatever the result. _readyUrl still matches the
                    // address because the inputs were locked during the test.
                    btnRun.Enabled = btnTest.Enabled = btnWeb.Enabled = true;
                    cboBrand.Enabled = cboIp.Enabled = true;
                });
            });
            t.IsBackground = true;
            t.Start();
        }

        // PC에 설치된 TCP/IP 프린터 포트에서 복합기 IP를 골라두기 쉽게.
        void LoadIps()
        {
            if (_shell == null) return;
            Thread t = new Thread(delegate ()
            {
                List<string> ips = new List<string>();
                try
                {
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                        "SELECT HostAddress FROM Win32_TCPIPPrinterPort"))
                        foreach (ManagementObject o in s.Get())
                        {
                            // Port host addresses are trimmed; empty ones and repeats are skipped,
                            // so two printers on one device give a single entry.
                            string ip = Convert.ToString(o["HostAddress"]).Trim();
                            if (ip.Length > 0 && !ips.Contains(ip)) ips.Add(ip);
                        }
                }
                catch { }
                _shell.UI(delegate
                {
                    foreach (string ip in ips) cboIp.Items.Add(ip);
                    // The first address is selected only when the box is still empty, so text the
                    // user already typed is kept.
                    if (cboIp.Text.Length == 0 && ips.Count > 0) cboIp.SelectedIndex = 0;
                });
            });
            t.IsBackground = true;
            t.Start();
        }

        string Url()
        {
            string ip = Snmp.DecimalIp(cboIp.Text.Trim());
            if (!Regex.IsMatch(ip, @"^[A-Za-z0-9.\-]{3,}$"))
            {
                MessageBox.Show(this, "복합기 IP를 입력해 주세요. (예: 192.168.0.100)", "안내");
                return null;
            }
            return Cur[2].Replace("{ip}", ip);
        }

        void OpenWeb()
        {
            string url = Url();
            if (url == null) return;
            try
            {
                // The URL is handed to the shell, which opens it in the default browser. The step
                // is marked Info rather than Ok because the download itself is never confirmed.
                Process.Start(url);
                stepAbbr.Set(StepRow.Info, "박스 웹 화면을 열었어요. 문서를 직접 내려받으세요.\r\n박스 문서 수신을 자동 확인한 결과는 아닙니다.", null);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "웹 화면을 열지 못했어요.\r\n브라우저에서 " + url + " 로 접속해 주세요.\r\n\r\n(" + ex.Message + ")", "안내");
            }
        }

        void RunTool()
        {
            // The key and name are read here on the UI thread, because Cur reads the combo box and
            // the worker thread must not touch it.
            string key = Cur[1];
            string brand = Cur[0];
            string file = "tools/box_" + key + ".zip";
            btnTool.Enabled = false;
            btnTool.Text = "박스 유틸리티 받는 중...";
            Thread t = new Thread(delegate ()
            {
                string err = null, exe = null;
                try
                {
                    List<string> urls = new List<string>();
                    // The catalog's server is tried first, followed by the configured servers in
                    // order, with duplicates skipped.
                    if (_shell.Catalog != null && _shell.Catalog.ServerUrl != null) urls.Add(_shell.Catalog.ServerUrl);
                    foreach (string u in Settings.ServerUrls) if (!urls.Contains(u)) urls.Add(u);
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELTATRASetup\\tools\\box_" + key);
                    Directory.CreateDirectory(dir);
                    string zip = Path.Combine(dir, "box_" + key + ".zip");
                    bool got = false;
                    foreach (string u in urls)
                    {
                        // The first server that succeeds ends the loop. Each failure overwrites
                        // err, so only the last server's message reaches the user.
                        try { Downloader.DownloadFile(u, file, zip, null); got = true; break; }
                        catch (Exception ex) { err = ex.Message; }
                    }
                    if (!got) throw new Exception(brand + " 박스 유틸리티가 아직 준비되지 않았어요.\r\n고객센터(" + Settings.Phone + ")로 연락 주세요.\r\n\r\n(" + file + " : " + err + ")");
                    string outDir = Path.Combine(dir, "files");
                    // Files from an earlier download are removed so that FindSetup cannot pick a
                    // stale executable. If that deletion fails, it is ignored and extraction goes
                    // ahead.
                    if (Directory.Exists(outDir)) { try { Directory.Delete(outDir, true); } catch { } }
                    Printing.SafeExtract(zip, outDir);
                    exe = FindSetup(outDir);
                    if (exe == null) throw new Exception("받은 파일 안에서 실행 파일을 찾지 못했어요.");
                    // err is cleared again because a server that failed earlier in the loop may
                    // have set it even though a later server succeeded.
                    err = null;
                }
                catch (Exception ex) { err = ex.Message; }
                _shell.UI(delegate
                {
                    btnTool.Text = "박스 유틸리티 설치·실행";
                    // The label is restored before the manufacturer is checked again, because
                    // UpdateGuide compares the button text to the downloading label.
                    btnTool.Enabled = (Cur[1] != "hp");
                    if (err != null) { MessageBox.Show(this, err, "박스 유틸리티"); return; }
                    try
                    {
                        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
                        _shell.Logger.Write("박스 유틸리티 실행: " + brand + " (" + Path.GetFileName(exe) + ")");
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        // A Win32 error with code 1223 is skipped silently. Any other launch
                        // failure shows its message.
                        if (ex.NativeErrorCode != 1223)
                            MessageBox.Show(this, "실행하지 못했어요: " + ex.Message, "박스 유틸리티");
                    }
                });
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Scans every file under dir, including subfolders, and returns the path of the installer
        /// to launch, or null if none is found.
        /// </summary>
        static string FindSetup(string dir)
        {
            string[] files = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories);
            string[] prefer = new string[] { "setup.exe", "install.exe", "autorun.exe" };
            // The preferred names win in order, at any folder depth and ignoring case. For
            // example, with a/tool.exe and b/Setup.EXE present, b/Setup.EXE is returned.
            foreach (string p in prefer)
                foreach (string f in files)
                    if (Path.GetFileName(f).Equals(p, StringComparison.OrdinalIgnoreCase)) return f;
            // Without a preferred name, the first .exe or .msi in the order Directory.GetFiles
            // lists them is used.
            foreach (string f in files)
                if (f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }
    }
}
