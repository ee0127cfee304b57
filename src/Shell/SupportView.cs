/*
 * Builds a support screen with two cards: the left shows a phone number and buttons that open
 * remote help and the printer-management installer, and the right holds a read-only PC report with
 * a copy button. Collect fills that report on a worker thread. It shows the PC details first, then
 * scans for printers in the Install view's range and rewrites the report with the results or the
 * scan error. The worker passes every change to the report box through _shell.UI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PrinterSetup
{
    // 고객센터: phone, remote help, printer-management install, and this PC's report to read out or copy.
    internal class SupportView : UserControl
    {
        readonly MainForm _shell;
        readonly TextBox _report;
        /// <summary>
        /// Set when Collect starts and cleared in its last UI callback, so a repeat call during a
        /// scan returns at once.
        /// </summary>
        bool _busy;

        public SupportView(MainForm shell)
        {
            _shell = shell;
            BackColor = Theme.Bg;
            Font = Theme.F(9.5f);

            Panel left = Theme.CardPanel(20, 16, 360, 520);
            Controls.Add(left);
            left.Controls.Add(CardLabel("전화 상담", 24, 24, Theme.F(13f, FontStyle.Bold), Theme.Text));
            left.Controls.Add(CardLabel(Settings.Phone, 22, 56, Theme.F(22f, FontStyle.Bold), Theme.Brand));
            left.Controls.Add(CardLabel("상담원이 원격으로 PC에 접속해 도와드려요.\r\n오른쪽 PC 정보를 알려 주시면 더 빨라요.", 24, 108, Theme.F(9.5f), Theme.Muted));
            Button remote = Theme.Primary("원격 상담 · 관리자 로그인", 24, 170, 312, 44);
            remote.Click += delegate { RemoteAdminHelp.Show(remote); };
            left.Controls.Add(remote);
            Button manager = Theme.Secondary("프린터 관리 서버 설치", 24, 226, 312, 40);
            manager.Click += delegate { PrinterManagementInstaller.Open(_shell); };
            left.Controls.Add(manager);

            Panel right = Theme.CardPanel(396, 16, 584, 520);
            Controls.Add(right);
            right.Controls.Add(CardLabel("이 PC 정보", 24, 24, Theme.F(13f, FontStyle.Bold), Theme.Text));
            _report = new TextBox();
            _report.Multiline = true;
            _report.ReadOnly = true;
            _report.ScrollBars = ScrollBars.Vertical;
            _report.BackColor = Theme.BrandLight;
            _report.BorderStyle = BorderStyle.None;
            _report.Font = Theme.F(10f);
            _report.Bounds = new Rectangle(24, 60, 536, 392);
            right.Controls.Add(_report);
            Button copy = Theme.Secondary("복사", 440, 464, 120, 36);
            copy.Click += delegate
            {
                // Clipboard.SetText rejects an empty string, so an empty report copies nothing and
                // shows no message.
                if (_report.Text.Length == 0) return;
                Clipboard.SetText(_report.Text);
                MessageBox.Show(this, "PC 정보를 복사했어요. 상담 창에 붙여 넣어 주세요.", "복사");
            };
            right.Controls.Add(copy);
        }

        /// <summary>
        /// Gives each label the card's back colour so it matches the panel it sits on.
        /// </summary>
        static Label CardLabel(string text, int x, int y, Font f, Color c)
        {
            Label l = Theme.MakeLabel(text, x, y, f, c);
            l.BackColor = Theme.Card;
            return l;
        }

        // PC details first, then the printers that answer in the Install view's search range.
        public void Collect()
        {
            if (_busy) return;
            _busy = true;
            // Read on the calling thread before the worker starts, so the scan uses the range as
            // it stood when Collect was called.
            string range = _shell.Install.SearchRange;
            _report.Text = "PC 정보를 확인하는 중...";
            Thread worker = new Thread(delegate()
            {
                SupportPcInfo info = SupportPcInfo.Collect();
                // The first report shows the PC details while the printer scan is still running.
                _shell.UI(delegate { _report.Text = info.Report(); });
                List<DeviceInfo> found = null;
                string error = null;
                try { found = PrinterDiscovery.Scan(Snmp.RangeTargets(range), _shell.Catalog); }
                catch (Exception ex) { error = ex.Message; }
                info.SetDiscovery(found, range, error);
                _shell.UI(delegate { _report.Text = info.Report(); _busy = false; });
            });
            // As a background thread it does not keep the process alive if the window closes
            // mid-scan.
            worker.IsBackground = true;
            worker.Start();
        }
    }
}
