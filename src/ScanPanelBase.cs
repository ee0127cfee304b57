/*
 * Base control for the scan setup panels. It keeps a Working flag that is reported to the shell
 * and offers layout helpers for label and text-box rows, read-only result boxes and copy buttons.
 * It also looks up this PC's address, fills a combo box with copier IPs from WMI on a background
 * thread, and checks user names against a fixed pattern.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Management;
using System.Threading;
using System.Windows.Forms;

namespace PrinterSetup
{
    // 스캔 설정 화면의 공통 부품
    internal class ScanPanelBase : UserControl
    {
        protected readonly MainForm _shell;
        protected bool Working;
        public bool IsWorking { get { return Working; } }
        /// <summary>
        /// Subclasses should change Working through this method; assigning the field directly skips
        /// the shell's UpdateWorkState.
        /// </summary>
        protected void SetWorking(bool value) { Working = value; if (_shell != null) _shell.UpdateWorkState(); }

        public ScanPanelBase(MainForm shell)
        {
            _shell = shell;
            BackColor = Theme.Bg;
            Font = Theme.F(9.5f);
        }

        protected Label L(string text, int x, int y, Font f, Color c)
        {
            Label l = Theme.MakeLabel(text, x, y, f, c);
            l.BackColor = Theme.Card;
            return l;
        }

        // 라벨 + 입력칸 한 줄
        protected TextBox Row(Control parent, string label, int y, string value)
        {
            // The label sits 4px lower than the text box so the two baselines line up, with the
            // box starting at x=126.
            parent.Controls.Add(L(label, 20, y + 4, Theme.F(9.5f, FontStyle.Bold), Theme.Text));
            TextBox t = new TextBox();
            t.Location = new Point(126, y);
            t.Width = 296;
            t.Text = value;
            parent.Controls.Add(t);
            return t;
        }

        // 결과/안내 표시 상자
        protected TextBox ResultBox(Control parent, int y, int h, string text)
        {
            TextBox t = new TextBox();
            t.Multiline = true;
            t.ReadOnly = true;
            t.BorderStyle = BorderStyle.None;
            t.BackColor = Theme.BrandLight;
            t.Font = Theme.F(10.5f);
            t.Location = new Point(20, y);
            t.Size = new Size(464, h);
            t.ScrollBars = ScrollBars.Vertical;
            t.Text = text;
            parent.Controls.Add(t);
            return t;
        }

        // "내용 복사" 버튼 — 세로 위치는 호출자가 지정
        protected Button CopyButton(Control parent, TextBox src, int y)
        {
            // Starts disabled; the caller enables it once the source box has something to copy.
            // Clipboard failures are shown instead of thrown.
            Button b = Theme.Secondary("내용 복사", 20, y, 140, 46);
            b.Enabled = false;
            b.Click += (s, e) =>
            {
                try { Clipboard.SetText(src.Text);
                      MessageBox.Show(this, "복사했어요. 카톡 등에 붙여넣어 기사님께 보내 주세요.", "안내"); }
                catch (Exception ex) { MessageBox.Show(this, "복사하지 못했어요: " + ex.Message, "안내"); }
            };
            parent.Controls.Add(b);
            return b;
        }

        // 이 PC의 첫 번째 IP (없으면 컴퓨터 이름)
        protected static string FirstIp()
        {
            // Falls back to the machine name when no local address is found.
            List<string> ips = Snmp.LocalAddresses();
            return ips.Count > 0 ? ips[0] : Environment.MachineName;
        }

        // 비동기로 복합기 IP 목록 채우기 (Win32_TCPIPPrinterPort)
        protected void FillCopierIps(ComboBox cbo)
        {
            // Addresses are trimmed, blanks are skipped and duplicates are dropped; a WMI failure
            // just leaves the list empty. Items are appended on the UI thread, and the first one
            // is selected only when the combo box's text is still empty.
            new Thread(() =>
            {
                List<string> ips = new List<string>();
                try
                {
                    using (ManagementObjectSearcher q = new ManagementObjectSearcher(
                               "SELECT HostAddress FROM Win32_TCPIPPrinterPort"))
                        foreach (ManagementObject mo in q.Get())
                        {
                            string ip = Convert.ToString(mo["HostAddress"]).Trim();
                            if (ip.Length > 0 && !ips.Contains(ip)) ips.Add(ip);
                        }
                }
                catch { }
                _shell.UI(() =>
                {
                    foreach (string ip in ips) cbo.Items.Add(ip);
                    if (cbo.Text.Length == 0 && ips.Count > 0) cbo.SelectedIndex = 0;
                });
            }) { IsBackground = true }.Start();
        }

        protected static bool ValidUser(string user)
        {
            // Accepts 1 to 20 ASCII letters, digits, underscores, dots or hyphens; "scan_01"
            // passes, and a name with spaces or non-ASCII letters fails. A null argument makes
            // Regex.IsMatch throw.
            return System.Text.RegularExpressions.Regex.IsMatch(user, "^[A-Za-z0-9_.-]{1,20}$");
        }
    }
}
