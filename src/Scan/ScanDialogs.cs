using System;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PrinterSetup
{
    // 캐논 SMB 호환 확인 기종: 원격 UI 관리자 계정 (암호는 저장하지 않음)
    internal class CanonAdminDialog : Form
    {
        /// <summary>
        /// The password box is a field only so the Password property can read it after the dialog
        /// closes.
        /// </summary>
        readonly TextBox account, password;

        /// <summary>
        /// Only the ID is trimmed. The password is returned as typed, so leading or trailing spaces
        /// stay part of it.
        /// </summary>
        public string Account { get { return account.Text.Trim(); } }
        public string Password { get { return password.Text; } }

        public CanonAdminDialog(string model)
        {
            Text = "캐논 관리자 로그인"; Font = Theme.F(9.5f); BackColor = Color.White; ClientSize = new Size(420, 250);
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            Controls.Add(Theme.MakeLabel("관리자 로그인이 필요해요", 20, 16, Theme.F(12f, FontStyle.Bold), Theme.Text));
            Label sub = Theme.MakeLabel(model + " 은(는) SMB 주소록 호환 확인 기종이에요.\r\n원격 UI 관리자 계정으로 웹 화면의 SMB 양식을 먼저 확인해요.", 20, 46, Theme.F(9f), Theme.Muted);
            sub.AutoSize = false; sub.Size = new Size(380, 40); Controls.Add(sub);
            Controls.Add(Theme.MakeLabel("관리자 ID", 20, 104, Theme.F(9.5f, FontStyle.Bold), Theme.Text));
            // The ID is prefilled, so the caret starts in the password box (see Shown below).
            account = new TextBox { Location = new Point(120, 100), Width = 280, Text = "Administrator" }; Controls.Add(account);
            Controls.Add(Theme.MakeLabel("비밀번호", 20, 144, Theme.F(9.5f, FontStyle.Bold), Theme.Text));
            password = new TextBox { Location = new Point(120, 140), Width = 280, UseSystemPasswordChar = true }; Controls.Add(password);
            Controls.Add(Theme.MakeLabel("관리자 암호는 저장하지 않아요.", 120, 166, Theme.F(8.5f), Theme.Muted));
            Button ok = Theme.Primary("확인", 200, 196, 96, 40);
            ok.Click += delegate
            {
                // Returning without setting DialogResult keeps the dialog open. An ID made only of
                // spaces counts as empty because Account trims it, but a password of only spaces
                // passes.
                if (Account.Length == 0) { MessageBox.Show(this, "관리자 ID를 입력해 주세요.", "안내"); return; }
                if (Password.Length == 0) { MessageBox.Show(this, "관리자 비밀번호를 입력해 주세요.", "안내"); password.Focus(); return; }
                DialogResult = DialogResult.OK;
            };
            Controls.Add(ok);
            Button cancel = Theme.Secondary("취소", 304, 196, 96, 40); cancel.DialogResult = DialogResult.Cancel; Controls.Add(cancel);
            // ok has no preset DialogResult, so pressing Enter still goes through the checks above
            // instead of closing the dialog.
            AcceptButton = ok; CancelButton = cancel;
            // Focus is set on Shown rather than in the constructor because a control cannot take
            // focus before the form is visible.
            Shown += delegate { password.Focus(); };
        }
    }

    // 자동 등록이 안 되는 기종: 복합기에 직접 넣을 SMB 값. [직접 등록 완료] = OK
    internal class ManualAbbrDialog : Form
    {
        /// <summary>
        /// The values are only displayed for the user to type into the copier; none of them are
        /// checked here. The password appears in plain text in the box and in the copied text.
        /// </summary>
        public ManualAbbrDialog(string copier, string model, string name, string host, string share, string user, string pass)
        {
            Text = "복합기 주소록 직접 등록"; Font = Theme.F(9.5f); BackColor = Color.White; ClientSize = new Size(520, 420);
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            Controls.Add(Theme.MakeLabel((model.Length > 0 ? model : "이 복합기") + " 는 자동 등록을 지원하지 않아요", 20, 16, Theme.F(11f, FontStyle.Bold), Theme.Text));
            Label sub = Theme.MakeLabel("복합기 화면이나 웹 화면(" + copier + ")의 주소록에서 SMB 수신인을 새로 만들고\r\n아래 값을 그대로 입력한 뒤 [직접 등록 완료]를 눌러 주세요.", 20, 46, Theme.F(9f), Theme.Muted);
            sub.AutoSize = false; sub.Size = new Size(480, 40); Controls.Add(sub);
            TextBox info = new TextBox { Location = new Point(20, 96), Size = new Size(480, 256), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = Theme.F(10f) };
            // The full path joins host and share, e.g. host "PC1" and share "Scan" give
            // \\PC1\Scan. The port is always 445.
            info.Text = "이름: " + name + "\r\n전송 방식: SMB (Windows 공유 폴더)\r\n호스트(PC): " + host + "\r\n경로(공유 이름): " + share
                + "\r\n전체 경로: \\\\" + host + "\\" + share + "\r\n포트: 445\r\n사용자명: " + user + "\r\n암호: " + pass
                + "\r\n\r\n※ 호스트에 PC 이름이 안 되면 IP 주소를 넣어 보세요.";
            Controls.Add(info);
            Button copy = Theme.Secondary("입력값 복사", 20, 366, 108, 36);
            // Clipboard.SetText can throw when another process holds the clipboard; the error is
            // shown instead of ending the program.
            copy.Click += delegate { try { Clipboard.SetText(info.Text); } catch (Exception ex) { MessageBox.Show(this, "복사하지 못했어요: " + ex.Message, "안내"); } };
            Controls.Add(copy);
            Button ok = Theme.Primary("직접 등록 완료", 264, 366, 126, 36); ok.DialogResult = DialogResult.OK; Controls.Add(ok);
            Button cancel = Theme.Secondary("닫기", 398, 366, 102, 36); cancel.DialogResult = DialogResult.Cancel; Controls.Add(cancel);
            // No AcceptButton is set, so Enter does not report the manual registration as done;
            // only a click on the button returns OK.
            CancelButton = cancel;
        }
    }

    // 이메일 주소록 등록: 캐논 C3326 또는 신도리코 N500
    internal class CanonMailDialog : Form
    {
        readonly ComboBox models;
        readonly TextBox copier, name, email;
        readonly CheckBox favorite;

        public string CopierIp { get { return Snmp.DecimalIp(copier.Text.Trim()); } }
        public string EntryName { get { return name.Text.Trim(); } }
        public string Email { get { return email.Text.Trim(); } }
        /// <summary>
        /// This depends on the item order in models: index 1 is the second entry added below.
        /// Reordering the items changes which model this reports.
        /// </summary>
        public bool IsN500 { get { return models.SelectedIndex == 1; } }
        public bool Favorite { get { return favorite.Checked; } }

        public CanonMailDialog(string to)
        {
            Text = "이메일 주소록 등록"; Font = Theme.F(9.5f); BackColor = Color.White; ClientSize = new Size(460, 300);
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            Controls.Add(Theme.MakeLabel("스캔 받을 이메일을 복합기 주소록에 등록", 20, 16, Theme.F(11f, FontStyle.Bold), Theme.Text));
            Controls.Add(Theme.MakeLabel("복합기 모델", 20, 57, Theme.F(9.5f), Theme.Text));
            models = new ComboBox { Location = new Point(120, 52), Width = 320, DropDownStyle = ComboBoxStyle.DropDownList };
            models.Items.AddRange(new object[] { "캐논 C3326", "신도리코 N500" }); models.SelectedIndex = 0; Controls.Add(models);
            Controls.Add(Theme.MakeLabel("복합기 IP", 20, 97, Theme.F(9.5f), Theme.Text));
            copier = new TextBox { Location = new Point(120, 92), Width = 320 }; Controls.Add(copier);
            Controls.Add(Theme.MakeLabel("주소록 이름", 20, 137, Theme.F(9.5f), Theme.Text));
            // The entry name is limited to 24 characters at input time. It is not checked again in
            // the OK handler.
            name = new TextBox { Location = new Point(120, 132), Width = 320, MaxLength = 24 }; Controls.Add(name);
            Controls.Add(Theme.MakeLabel("이메일", 20, 177, Theme.F(9.5f), Theme.Text));
            email = new TextBox { Location = new Point(120, 172), Width = 320, Text = to ?? "" }; Controls.Add(email);
            // The box starts checked but disabled because index 0 is selected. Favorite still
            // returns Checked for the first model, so it only means something when IsN500 is true.
            favorite = new CheckBox { Text = "신도리코 상용에 등록", Checked = true, Enabled = false, AutoSize = true, Location = new Point(120, 206) }; Controls.Add(favorite);
            // The enabled state changes only on a selection change; the initial disabled state
            // above matches index 0.
            models.SelectedIndexChanged += delegate { favorite.Enabled = IsN500; };
            Button ok = Theme.Primary("등록", 236, 246, 96, 40);
            ok.Click += delegate
            {
                IPAddress ip;
                // The address is checked after the Snmp.DecimalIp conversion, and only IPv4 is
                // accepted; an IPv6 address is rejected.
                if (!IPAddress.TryParse(CopierIp, out ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) { MessageBox.Show(this, "복합기 IPv4 주소를 입력해 주세요."); return; }
                if (EntryName.Length == 0) { MessageBox.Show(this, "주소록 이름을 입력해 주세요."); return; }
                if (!Regex.IsMatch(Email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) { MessageBox.Show(this, "이메일 주소를 정확히 입력해 주세요."); return; }
                DialogResult = DialogResult.OK;
            };
            Controls.Add(ok);
            Button cancel = Theme.Secondary("취소", 344, 246, 96, 40); cancel.DialogResult = DialogResult.Cancel; Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
        }
    }

    // 복합기 웹 화면에 직접 넣을 SMTP 설정. [직접 설정 완료] = OK
    internal class MailConfigDialog : Form
    {
        public MailConfigDialog(string text)
        {
            Text = "복합기 메일(SMTP) 설정 도우미"; Font = Theme.F(9.5f); BackColor = Color.White; ClientSize = new Size(520, 460);
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            Controls.Add(Theme.MakeLabel("복합기 웹 화면의 메일(SMTP) 설정에 아래 값을 넣어 주세요", 20, 16, Theme.F(11f, FontStyle.Bold), Theme.Text));
            // The given text is shown verbatim and is what the copy button puts on the clipboard.
            TextBox info = new TextBox { Location = new Point(20, 52), Size = new Size(480, 342), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = text };
            Controls.Add(info);
            Button copy = Theme.Secondary("입력값 복사", 20, 408, 108, 36);
            copy.Click += delegate { try { Clipboard.SetText(info.Text); } catch (Exception ex) { MessageBox.Show(this, "복사하지 못했어요: " + ex.Message, "안내"); } };
            Controls.Add(copy);
            Button ok = Theme.Primary("직접 설정 완료", 264, 408, 126, 36); ok.DialogResult = DialogResult.OK; Controls.Add(ok);
            Button cancel = Theme.Secondary("닫기", 398, 408, 102, 36); cancel.DialogResult = DialogResult.Cancel; Controls.Add(cancel);
            CancelButton = cancel;
        }
    }
}
