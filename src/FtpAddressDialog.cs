/*
 * Collects the details for an FTP destination entry on a copier: the copier's IP, the copier
 * model, an entry name and the receiving PC. It then shows the full FTP settings as read-only text
 * that can be copied or typed into the copier's web page. Port, user, password and root come from
 * the constructor and are displayed, not edited. After the dialog closes with OK, the caller reads
 * Host, CopierIp, EntryName, IsN500, Favorite and AutoRegister. The auto-register button runs a
 * model-specific validator and sets AutoRegister, while the manual-completion button only requires
 * a name and leaves AutoRegister false.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace PrinterSetup
{
    internal class FtpAddressDialog : Form
    {
        ComboBox hosts, models;
        CheckBox favorite;
        TextBox name, copier, info;

        public string Host { get { return hosts.Text.Trim(); } }
        public string CopierIp { get { return Snmp.DecimalIp(copier.Text.Trim()); } }
        public string EntryName { get { return name.Text.Trim(); } }
        public bool AutoRegister { get; private set; }
        /// <summary>
        /// True only when the second model item is selected; index 0 is selected by default.
        /// </summary>
        public bool IsN500 { get { return models.SelectedIndex == 1; } }
        public bool Favorite { get { return favorite.Checked; } }

        public FtpAddressDialog(string host, int port, string user, string pass, string root)
        {
            Text = "복합기 FTP 주소록 등록 도우미"; Font = Theme.F(9.5f); BackColor = Color.White; ClientSize = new Size(520, 488);
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            Label l = Theme.MakeLabel("C3326·N500 자동 등록 / 다른 모델은 웹에서 등록", 20, 16, Theme.F(11.0f, FontStyle.Bold), Theme.Text); Controls.Add(l); Controls.Add(Theme.MakeLabel("복합기 IP", 20, 97, Theme.F(9.5f), Theme.Text));
            copier = new TextBox { Location = new Point(120, 92), Width = 260 }; Controls.Add(copier);
            Controls.Add(Theme.MakeLabel("주소록 이름", 20, 137, Theme.F(9.5f), Theme.Text)); name = new TextBox { Location = new Point(120, 132), Width = 360 }; Controls.Add(name);
            Controls.Add(Theme.MakeLabel("받을 PC", 20, 177, Theme.F(9.5f), Theme.Text)); hosts = new ComboBox { Location = new Point(120, 172), Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
            // The machine name comes first, then each local address not already listed.
            hosts.Items.Add(Environment.MachineName); foreach (string item in Snmp.LocalAddresses()) if (!hosts.Items.Contains(item)) hosts.Items.Add(item);
            // The constructor's host is appended if it is missing, so that the SelectedItem
            // assignment below always finds a match in the drop-down list.
            if (!hosts.Items.Contains(host)) hosts.Items.Add(host);
            hosts.SelectedItem = host; Controls.Add(hosts);
            Controls.Add(Theme.MakeLabel("복합기 모델", 20, 57, Theme.F(9.5f), Theme.Text)); models = new ComboBox { Location = new Point(120, 52), Width = 360, DropDownStyle = ComboBoxStyle.DropDownList }; models.Items.AddRange(new object[] { "캐논 C3326", "신도리코 N500" }); models.SelectedIndex = 0; Controls.Add(models);
            // Starts checked but disabled, because the default model is index 0. Favorite reads
            // Checked regardless of Enabled, so it reports true for the first model unless it was
            // unchecked while the second model was selected.
            favorite = new CheckBox { Text = "신도리코 상용에 등록", Checked = true, Enabled = false, AutoSize = true, Location = new Point(20, 402) }; Controls.Add(favorite);
            models.SelectedIndexChanged += delegate { favorite.Enabled = IsN500; };
            info = new TextBox { Location = new Point(20, 218), Size = new Size(480, 174), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical }; Controls.Add(info);
            // Rebuilds the summary from the name, Host and the fixed constructor values. It runs
            // on name or host changes and once up front, so the box is filled before the dialog
            // shows; copier IP and model changes do not refresh it.
            Action update = delegate { info.Text = "이름: " + name.Text + "\r\n호스트(서버): " + Host + "\r\n포트: " + port + "\r\n경로: " + root + "\r\n사용자명: " + user + "\r\n암호: " + pass + "\r\n전송 방식: 패시브(PASV)\r\n\r\n자동 등록은 [자동 등록], 웹 저장 후에는 [직접 등록 완료]를 누르세요."; };
            name.TextChanged += delegate { update(); };
            hosts.SelectedIndexChanged += delegate { update(); };
            update();
            Button open = Theme.Secondary("웹 열기", 390, 90, 90, 30);
            open.Click += delegate
            {
                IPAddress ip;
                // Only a literal IPv4 typed as-is is accepted here, such as 192.168.0.10. Host
                // names and IPv6 are rejected before the browser is started.
                if (!IPAddress.TryParse(copier.Text.Trim(), out ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) { MessageBox.Show(this, "복합기 IPv4 주소를 입력해 주세요."); return; }
                try { System.Diagnostics.Process.Start("http://" + copier.Text.Trim() + "/"); } catch (Exception ex) { MessageBox.Show(this, ex.Message); }
            };
            Controls.Add(open);
            Button copy = Theme.Secondary("입력값 복사", 20, 438, 108, 36);
            copy.Click += delegate { try { Clipboard.SetText(info.Text); } catch (Exception ex) { MessageBox.Show(this, "복사하지 못했어요: " + ex.Message, "안내"); } };
            Controls.Add(copy); Button ok = Theme.Secondary("직접 등록 완료", 274, 438, 106, 36);
            // Requires a non-blank name and leaves AutoRegister false.
            ok.Click += delegate { if (string.IsNullOrWhiteSpace(name.Text)) { MessageBox.Show(this, "주소록 이름을 입력해 주세요."); return; } DialogResult = DialogResult.OK; }; Controls.Add(ok);
            Button auto = Theme.Primary("자동 등록", 138, 438, 126, 36);
            auto.Click += delegate
            {
                IPAddress ip;
                // Unlike the web button, this checks the CopierIp value rather than the raw text.
                if (!IPAddress.TryParse(CopierIp, out ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) { MessageBox.Show(this, "복합기 IPv4 주소를 입력해 주세요."); return; }
                // An ArgumentException from the validator is shown and the dialog stays open;
                // other exception types are not caught here.
                try { if (IsN500) CopierAbbr.ValidateN500Ftp(EntryName, Host, port, root, user, pass); else CanonAddressBook.ValidateFtp(EntryName, Host, port, root, user, pass); }
                catch (ArgumentException ex) { MessageBox.Show(this, ex.Message); return; }
                AutoRegister = true; DialogResult = DialogResult.OK;
            };
            Controls.Add(auto);
            // The button's DialogResult closes the dialog with Cancel, and CancelButton maps Esc
            // to it.
            Button cancel = Theme.Secondary("닫기", 390, 438, 110, 36); cancel.DialogResult = DialogResult.Cancel; Controls.Add(cancel); CancelButton = cancel;
        }
    }
}
