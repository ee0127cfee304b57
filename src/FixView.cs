/*
 * Lets the user troubleshoot printers on this PC. It lists installed printers read through WMI and
 * filters them with a search box. It acts on the selected row (test page, set default, delete,
 * open the preferences or queue window, probe the network device), and it can clear the spool
 * folder and restart the Spooler service. Slow work runs on background threads, and the results
 * come back through _shell.UI. SetBusy brackets that work, and its _busy flag makes RefreshList
 * ignore calls that arrive meanwhile. allRows keeps the last full query result, which RenderRows
 * filters without querying again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace PrinterSetup
{
    // 내 PC 프린터 문제 해결 - 목록 / 테스트 인쇄 / 기본 설정 / 스풀러 초기화
    internal class FixView : UserControl
    {
        /// <summary>
        /// Supplies the logger and the UI callback used to get background results back onto the
        /// form's thread.
        /// </summary>
        private readonly MainForm _shell;
        private ListView            lv;
        private Label               lblInfo;
        private Button              btnSpool, btnRefresh, btnCheck, btnTest, btnDefault, btnDelete,
                                    btnPreferences, btnQueue;
        private TextBox             search;
        /// <summary>
        /// Unfiltered result of the last RefreshList, replaced as a whole from the UI callback;
        /// RenderRows only reads it.
        /// </summary>
        private List<PrinterRow>    allRows = new List<PrinterRow>();
        /// <summary>
        /// Set only through SetBusy; RefreshList checks it to drop a second refresh while any
        /// background operation is running.
        /// </summary>
        private bool                _busy;
        /// <summary>
        /// Set true before the spooler worker starts and cleared only in its UI callback, so it
        /// covers the whole stop, delete and start sequence.
        /// </summary>
        public bool                 Resetting;   // 스풀러 재시작 중에는 창을 닫지 않습니다

        public FixView(MainForm shell)
        {
            _shell = shell;
            BackColor = Theme.Bg;
            Font      = Theme.F(9.5f);

            Panel bar = Theme.CardPanel(20, 16, 960, 96);
            Controls.Add(bar);
            bar.Controls.Add(L("인쇄가 멈췄나요?", 22, 18, Theme.F(13f, FontStyle.Bold), Theme.Text));
            bar.Controls.Add(L("쌓여 있는 인쇄 작업을 비우고 Windows 인쇄 서비스를 다시 시작해요. (보통 이것으로 해결돼요)",
                               22, 52, Theme.F(9.5f), Theme.Muted));
            btnSpool = Theme.Primary("대기열 정리 + 다시 시작", 712, 26, 228, 44);
            btnSpool.Click += (s, e) => ResetSpooler();
            bar.Controls.Add(btnSpool);

            Panel card = Theme.CardPanel(20, 126, 960, 392);
            Controls.Add(card);

            card.Controls.Add(L("이 PC에 설치된 프린터", 22, 16, Theme.F(13f, FontStyle.Bold), Theme.Text));

            // Right-edge cursor that Btn moves leftwards, so buttons are declared from right to
            // left: delete lands at x=874 (944-70), the cursor drops to 868 after the 6px gap, and
            // then "기본으로" lands at 782.
            int rx = 944;
            btnDelete  = Btn(card, "삭제",        ref rx, 70);
            btnDefault = Btn(card, "기본으로",    ref rx, 86);
            btnTest    = Btn(card, "테스트 인쇄", ref rx, 100);
            btnCheck   = Btn(card, "연결 확인",   ref rx, 92);
            btnRefresh = Btn(card, "새로고침",    ref rx, 86);
            btnRefresh.Click += (s, e) => RefreshList();
            btnCheck.Click   += (s, e) => CheckConnection();
            // An ArgumentException from PrintTestPage is shown and skips the success message;
            // other exception types are not caught here.
            btnTest.Click    += (s, e) => WithSelected(r => { try { Printing.PrintTestPage(r.Name); } catch (ArgumentException ex) { MessageBox.Show(this, ex.Message, "안내"); return; }
                MessageBox.Show(this, "'" + r.Name + "' 로 테스트 페이지를 보냈어요.", "안내"); });
            btnDefault.Click += (s, e) => WithSelected(r =>
            {
                // Both outcomes are logged, and the list is refreshed either way so the check mark
                // reflects what WMI reports afterwards.
                bool ok = Printing.MakeDefault(r.Name);
                _shell.Logger.Write((ok ? "기본 프린터 변경: " : "기본 프린터 변경 실패: ") + r.Name);
                RefreshList();
                if (!ok) MessageBox.Show(this, "기본 프린터로 바꾸지 못했어요.", "안내");
            });
            btnDelete.Click += (s, e) => WithSelected(r =>
            {
                if (MessageBox.Show(this, "'" + r.Name + "' 프린터를 삭제할까요?\r\n(드라이버는 남겨 둡니다)",
                        "삭제 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                // The list is refreshed even after a failed delete, and the error text is shown as
                // is.
                try { Printing.DeletePrinter(r.Name); _shell.Logger.Write("프린터 삭제: " + r.Name); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "삭제 실패"); }
                RefreshList();
            });

            card.Controls.Add(L("검색", 22, 67, Theme.F(9.5f), Theme.Text));
            search = new TextBox { Location = new Point(72, 62), Width = 440, BackColor = Theme.BrandLight,
                                   ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
            // Filtering re-renders from allRows on each keystroke; it does not query WMI again.
            search.TextChanged += (s, e) => RenderRows();
            card.Controls.Add(search);
            btnPreferences = Theme.Secondary("인쇄 기본설정", 526, 58, 174, 34);
            btnPreferences.Click += (s, e) => WithSelected(r => OpenPrinterWindow(r, true));
            card.Controls.Add(btnPreferences);
            btnQueue = Theme.Secondary("인쇄 대기열 열기", 712, 58, 226, 34);
            btnQueue.Click += (s, e) => WithSelected(r => OpenPrinterWindow(r, false));
            card.Controls.Add(btnQueue);

            lv = new ListView();
            lv.View            = View.Details;
            lv.FullRowSelect   = true;
            lv.HideSelection   = false;
            lv.MultiSelect     = false;
            lv.BorderStyle     = BorderStyle.None;
            lv.HeaderStyle     = ColumnHeaderStyle.Nonclickable;
            lv.Location        = new Point(16, 106);
            lv.Size            = new Size(928, 248);
            // 행 높이를 넉넉하게(28px)
            ImageList rowH = new ImageList();
            // No images are ever added; the 1px width keeps the empty image column narrow while
            // only the height matters.
            rowH.ImageSize = new Size(1, 28);
            lv.SmallImageList = rowH;
            lv.Columns.Add("프린터 이름", 320);
            lv.Columns.Add("연결",   140);
            lv.Columns.Add("드라이버", 300);
            lv.Columns.Add("상태",   90);
            lv.Columns.Add("기본",   60);
            card.Controls.Add(lv);

            // Shared status line: RefreshList, RenderRows, CheckConnection and ResetSpooler all
            // overwrite its text.
            lblInfo = L("", 22, 362, Theme.F(9f), Theme.Muted);
            card.Controls.Add(lblInfo);
        }

        private Label L(string text, int x, int y, Font f, Color c)
        {
            Label l = Theme.MakeLabel(text, x, y, f, c);
            // Card background so the label blends into the white card panels rather than the
            // view's Bg colour.
            l.BackColor = Theme.Card;
            return l;
        }

        private Button Btn(Control parent, string text, ref int right, int w)
        {
            // Subtracts the width first so that the button's right edge sits at the incoming
            // cursor, then reserves a 6px gap for the next button.
            right -= w;
            Button b = Theme.Secondary(text, right, 14, w, 30);
            right -= 6;
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Must run on the UI thread; every background operation calls it with true before starting
        /// and with false inside its UI callback.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy       = busy;
            btnSpool.Enabled    = !busy;
            btnRefresh.Enabled  = !busy;
            btnCheck.Enabled    = !busy;
            btnTest.Enabled     = !busy;
            btnDefault.Enabled  = !busy;
            btnDelete.Enabled   = !busy;
            btnPreferences.Enabled = !busy;
            btnQueue.Enabled      = !busy;
            search.Enabled      = !busy;
            Cursor = busy ? Cursors.AppStarting : Cursors.Default;
        }

        private void WithSelected(Action<PrinterRow> a)
        {
            // MultiSelect is off, so at most one item is selected; its Tag is always the
            // PrinterRow that RenderRows attached.
            if (lv.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "목록에서 프린터를 먼저 선택해 주세요.", "안내");
                return;
            }
            a((PrinterRow)lv.SelectedItems[0].Tag);
        }

        public void RefreshList()
        {
            // A call made while busy is silently dropped rather than queued, which is why callers
            // clear busy before refreshing.
            if (_busy) return;
            SetBusy(true);
            lblInfo.Text = "프린터 목록을 읽는 중...";

            new Thread(() =>
            {
                List<PrinterRow> rows = new List<PrinterRow>();
                string err = null;
                try
                {
                    // IP 주소 매핑을 위해 TCP/IP 프린터 포트를 먼저 읽는다
                    Dictionary<string, string> portIp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Port names are matched case-insensitively against the printers' PortName; if
                    // a port name appears twice, the later HostAddress wins.
                    using (ManagementObjectSearcher q = new ManagementObjectSearcher(
                              "SELECT Name, HostAddress FROM Win32_TCPIPPrinterPort"))
                        foreach (ManagementObject mo in q.Get())
                            portIp[Convert.ToString(mo["Name"])] = Convert.ToString(mo["HostAddress"]);

                    using (ManagementObjectSearcher q = new ManagementObjectSearcher(
                              "SELECT Name, PortName, DriverName, Default, WorkOffline, PrinterStatus FROM Win32_Printer"))
                        foreach (ManagementObject mo in q.Get())
                        {
                            PrinterRow r = new PrinterRow();
                            r.Name     = Convert.ToString(mo["Name"]);
                            r.Port     = Convert.ToString(mo["PortName"]);
                            r.Driver   = Convert.ToString(mo["DriverName"]);
                            // A missing property counts as false instead of failing the cast.
                            r.IsDefault= mo["Default"] != null && (bool)mo["Default"];
                            string ip;
                            // Printers whose port is not a TCP/IP port get an empty Host, which
                            // later shows the port name in the list and blocks the connection
                            // check.
                            r.Host = portIp.TryGetValue(r.Port, out ip) ? ip : "";
                            bool off   = mo["WorkOffline"] != null && (bool)mo["WorkOffline"];
                            // A missing status becomes 0, which falls through to the ready label.
                            int status = mo["PrinterStatus"] != null ? Convert.ToInt32(mo["PrinterStatus"]) : 0;
                            // WorkOffline wins over the status code; otherwise 7 gives the offline
                            // label, 4 the printing label, and 1, 2 or 6 the needs-check label.
                            // Any other value, for example 3, gives the ready label.
                            r.State    = off ? "오프라인" : (status == 7 ? "오프라인"
                                         : (status == 4 ? "인쇄 중" : (status == 1 || status == 2 || status == 6 ? "확인 필요" : "준비")));
                            rows.Add(r);
                        }
                    rows.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
                }
                catch (Exception ex) { err = ex.Message; }

                // If WMI throws midway, rows still holds whatever was read before the error, and
                // those rows are shown together with the error text.
                _shell.UI(() =>
                {
                    // The view may be disposed before the worker finishes, so the callback must
                    // not touch its controls then.
                    if (IsDisposed) return;
                    allRows = rows;
                    RenderRows();
                    // Set after RenderRows so this summary replaces the match count that
                    // RenderRows just wrote.
                    lblInfo.Text = err != null ? "목록을 읽지 못했어요: " + err
                        : ("프린터 " + rows.Count + "개 · 이름·드라이버·IP로 검색할 수 있어요.");
                    lblInfo.ForeColor = err != null ? Theme.Bad : Theme.Muted;
                    SetBusy(false);
                });
            }) { IsBackground = true }.Start();
        }

        private void OpenPrinterWindow(PrinterRow row, bool preferences)
        {
            try
            {
                // The start target comes from PrinterTools.Window; preferences picks the
                // preferences window over the queue window, and any launch error is shown rather
                // than thrown.
                Process.Start(PrinterTools.Window(row.Name, preferences));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "프린터 창 열기 실패");
            }
        }

        private void RenderRows()
        {
            // RenderRows can be reached before the constructor has created lv, because search is
            // built first.
            if (lv == null) return;
            // The selection is remembered by printer name, because the ListViewItems are rebuilt
            // and their old Tags are discarded.
            string selected = lv.SelectedItems.Count == 0 ? null : ((PrinterRow)lv.SelectedItems[0].Tag).Name;
            lv.BeginUpdate();
            lv.Items.Clear();
            foreach (PrinterRow r in allRows)
            {
                // Host and port are joined into one field, so the search text can match either the
                // IP address or the port name.
                if (!PrinterTools.Matches(r.Name, r.Driver, r.Host + " " + r.Port, search.Text)) continue;
                ListViewItem it = new ListViewItem(new string[] {
                    r.Name,
                    r.Host.Length > 0 ? r.Host : r.Port,
                    r.Driver,
                    r.State,
                    r.IsDefault ? "✔" : ""
                });
                // Without this, the per-cell colours set below would be ignored in favour of the
                // item's own style.
                it.UseItemStyleForSubItems = false;
                // Index 3 is the state column and 4 the default column, following the array order
                // above.
                it.SubItems[3].ForeColor = (r.State == "준비" || r.State == "인쇄 중") ? Theme.Ok : Theme.Warn;
                it.SubItems[4].ForeColor = Theme.Accent;
                it.Tag = r;
                lv.Items.Add(it);
                // Selection is restored only if the printer still passes the filter; otherwise
                // nothing stays selected.
                it.Selected = r.Name == selected;
            }
            lv.EndUpdate();
            if (lblInfo != null) lblInfo.Text = "검색 결과 " + lv.Items.Count + "개 / 전체 " + allRows.Count + "개";
        }

        private void CheckConnection()
        {
            WithSelected(r =>
            {
                // Only rows with a TCP/IP port host can be probed.
                if (r.Host.Length == 0)
                {
                    MessageBox.Show(this, "'" + r.Name + "' 는 네트워크(IP) 프린터가 아니어서 확인할 수 없어요.", "안내");
                    return;
                }
                SetBusy(true);
                lblInfo.Text = r.Host + " 연결 확인 중...";
                new Thread(() =>
                {
                    bool ping = false;
                    // The probes run one after another: ping with a 1.5s timeout (any exception
                    // counts as no reply), then a TCP connect to port 9100 with 2s, then an SNMP
                    // query.
                    try { ping = new Ping().Send(r.Host, 1500).Status == IPStatus.Success; } catch { }
                    bool raw  = Printing.TcpCheck(r.Host, 9100, 2000);
                    DeviceInfo info = Snmp.Query(r.Host, Settings.SnmpCommunity);
                    // A model is shown only when the SNMP reply has non-blank Combined text.
                    string model = info != null && info.Combined.Trim().Length > 0 ? info.ModelText : "";
                    _shell.UI(() =>
                    {
                        SetBusy(false);
                        lblInfo.Text = "";
                        string msg = r.Name + "\r\n주소: " + r.Host
                            + "\r\n\r\n네트워크 응답: " + (ping ? "✔ 정상" : "✖ 없음")
                            + "\r\n인쇄 포트(9100): " + (raw ? "✔ 정상" : "✖ 응답 없음")
                            + "\r\n" + (model.Length > 0 ? "복합기 모델: " + model + "\r\n" : "");
                        // No reply to either probe points to power, cable or a changed IP; ping
                        // without port 9100 means the port is closed; an open port counts as a
                        // working connection even if ping failed. The warning icon is used only
                        // when both probes fail.
                        if (!ping && !raw)
                            msg += "\r\n복합기 전원·랜선을 확인하거나, 복합기 IP가 바뀌었는지 확인해 주세요.";
                        else if (!raw)
                            msg += "\r\n복합기는 켜져 있지만 인쇄 포트가 닫혀 있어요. 고객센터로 문의해 주세요.";
                        else
                            msg += "\r\n연결은 정상이에요. 인쇄가 안 되면 [대기열 정리 + 다시 시작]을 눌러 보세요.";
                        MessageBox.Show(this, msg, "연결 확인", MessageBoxButtons.OK,
                            (ping || raw) ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    });
                    })
                { IsBackground = true }.Start();
            });
        }

        private void ResetSpooler()
        {
            // Nothing is stopped or deleted unless the user confirms with Yes.
            if (MessageBox.Show(this,
                    "대기 중인 인쇄 작업이 모두 지워지고 인쇄 서비스가 다시 시작돼요.\r\n계속할까요?",
                    "확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            SetBusy(true); Resetting = true;
            lblInfo.Text = "인쇄 서비스를 다시 시작하는 중...";

            new Thread(() =>
            {
                string result;
                try
                {
                    int removed = 0;
                    using (ServiceController sc = new ServiceController("Spooler"))
                    {
                        // Stop is requested only on a running service; the 30s WaitForStatus
                        // throws on timeout, and the outer catch reports it.
                        if (sc.Status != ServiceControllerStatus.Stopped)
                        {
                            sc.Stop();
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        }
                        // 대기 중인 작업 파일 삭제
                        string dir = Path.Combine(Environment.SystemDirectory, @"spool\PRINTERS");
                        // Files are deleted between stop and start; any file that still cannot be
                        // deleted is skipped and left out of the count.
                        if (Directory.Exists(dir))
                            foreach (string f in Directory.GetFiles(dir))
                            {
                                try { File.Delete(f); removed++; } catch { }
                            }
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    }
                    result = "인쇄 서비스를 다시 시작했어요. (정리한 파일 " + removed + "개)\r\n다시 인쇄해 보세요.";
                    _shell.Logger.Write("스풀러 재시작, 대기열 파일 " + removed + "개 삭제");
                }
                catch (Exception ex)
                {
                    result = "다시 시작하지 못했어요: " + ex.Message + "\r\nPC를 다시 시작해 보세요.";
                    _shell.Logger.Write("스풀러 재시작 실패: " + ex.Message);
                }
                _shell.UI(() =>
                {
                    // Busy must be cleared before RefreshList, whose _busy guard would otherwise
                    // return immediately without reloading.
                    Resetting = false; SetBusy(false);
                    MessageBox.Show(this, result, "인쇄 서비스");
                    RefreshList();
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Fields default to empty strings, and Convert.ToString gives an empty string for null
        /// values, so Length checks and concatenation never meet null.
        /// </summary>
        private class PrinterRow
        {
            public string Name = "";
            public string Port = "";
            public string Host = "";
            public string Driver = "";
            public string State = "";
            public bool IsDefault;
        }
    }
}
