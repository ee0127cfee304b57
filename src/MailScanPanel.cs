/*
 * Collects SMTP account settings for a copier's scan-to-mail, shows them as a summary, and proves
 * them by sending a real test mail through a small hand-written SMTP client. The _prepared flag
 * ties the panel together: Prepare sets it after validation, and any field edit clears it through
 * FillInfo(null). While it is clear, Test and Configure do nothing. Address-book registration and
 * the SMTP test run on background threads with all inputs disabled, and they report back through
 * _shell.UI. SmtpTest.Send walks one connection through connect, optional TLS, EHLO, AUTH LOGIN,
 * MAIL, RCPT, DATA and QUIT, and throws on the first reply it does not expect.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.IO; using System.Net; using System.Net.Security; using System.Net.Sockets; using System.Security.Cryptography.X509Certificates; using System.Security.Authentication; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Windows.Forms; namespace PrinterSetup {
// ───── E-MAIL 스캔 : 메일 서버 설정 ─────
internal class MailScanPanel : ScanPanelBase {
    ComboBox cboProv, cboSec;
    TextBox txtServer, txtPort, txtMail, txtPass, txtTo, txtResult;
    Label lblHint;
    Button btnTest, btnRun, btnConfig, btnAddress;
    StepRow stepFolder, stepAbbr, stepTest;
    /// <summary>
    /// Set only by Prepare after ValidateSettings passes, and cleared by FillInfo(null) on any
    /// edit. It decides whether btnTest and btnConfig may be enabled.
    /// </summary>
    bool _prepared;
    // [이름, SMTP 서버, 포트, 보안, 설명]
    static readonly string[][] Providers = new[] {
        new[] { "네이버",        "smtp.naver.com",       "465", "SSL",      "네이버 메일 → 환경설정 → POP3/IMAP 설정 → [IMAP/SMTP 사용: 사용함] 으로 바꿔 주세요.\r\n2단계 인증을 쓰면 '애플리케이션 비밀번호'를 만들어 넣어야 해요." },
        new[] { "다음/카카오",    "smtp.daum.net",        "465", "SSL",      "다음 메일 → 환경설정 → IMAP/POP3 → [IMAP/SMTP 사용함] 으로 바꿔 주세요.\r\n카카오계정은 '앱 비밀번호'가 필요할 수 있어요." },
        new[] { "Gmail",        "smtp.gmail.com",       "465", "SSL",      "Google 계정 → 보안 → 2단계 인증을 켠 뒤 '앱 비밀번호'(16자리)를 만들어 넣어 주세요.\r\n일반 비밀번호로는 보낼 수 없어요." },
        new[] { "네이트",        "smtp.mail.nate.com",   "465", "SSL",      "네이트 메일 → 환경설정 → POP3/SMTP 사용을 켜 주세요." },
        new[] { "하이웍스",       "smtps.hiworks.com",    "465", "SSL",      "하이웍스 관리자에서 외부 메일 프로그램(SMTP) 사용이 허용되어 있어야 해요." },
        new[] { "직접 입력",      "",                     "587", "STARTTLS", "회사 메일 등은 메일 관리자에게 SMTP 서버 주소·포트·보안 방식을 확인해 주세요." } };
    /// <summary>
    /// Both action buttons start disabled and are enabled only by Prepare. Event handlers are
    /// attached after every control exists, so the handlers triggered during construction never
    /// reach a null field.
    /// </summary>
    public MailScanPanel(MainForm shell) : base(shell) {
        var colLeft = Theme.CardPanel(20, 4, 440, 466); Controls.Add(colLeft);
        var card = Theme.CardPanel(476, 4, 504, 466); Controls.Add(card);

        colLeft.Controls.Add(L("E-MAIL 스캔 · 메일 서버(SMTP) 설정", 20, 18, Theme.F(13f, FontStyle.Bold), Theme.Text));
        colLeft.Controls.Add(L("복합기가 스캔 문서를 메일로 보낼 때 쓸 계정을 확인합니다.", 20, 48, Theme.F(9.5f), Theme.Muted));

        colLeft.Controls.Add(L("메일 종류", 20, 82, Theme.F(9.5f, FontStyle.Bold), Theme.Text));
        cboProv = new ComboBox(); cboProv.DropDownStyle = ComboBoxStyle.DropDownList;
        cboProv.Location = new Point(126, 78); cboProv.Width = 296;
        foreach (var p in Providers) cboProv.Items.Add(p[0]);
        colLeft.Controls.Add(cboProv);

        txtServer = Row(colLeft, "SMTP 서버", 114, "");
        txtPort = Row(colLeft, "포트", 150, ""); txtPort.Width = 70;
        // 보안 방식 (포트와 같은 행)
        cboSec = new ComboBox(); cboSec.DropDownStyle = ComboBoxStyle.DropDownList;
        cboSec.Items.AddRange(new object[] { "SSL", "STARTTLS", "없음" });
        cboSec.Location = new Point(206, 150); cboSec.Width = 110; colLeft.Controls.Add(cboSec);

        txtMail = Row(colLeft, "메일 주소", 186, "");
        txtPass = Row(colLeft, "비밀번호", 222, ""); txtPass.UseSystemPasswordChar = true;
        txtTo = Row(colLeft, "테스트 받을 곳", 258, "");
        colLeft.Controls.Add(L("비워 두면 위 주소로 보내요. 암호는 저장 안 함.", 126, 284, Theme.F(8.5f), Theme.Muted));
        lblHint = L("", 20, 308, Theme.F(9f), Theme.Warn); lblHint.AutoSize = false; lblHint.Size = new Size(402, 84);
        colLeft.Controls.Add(lblHint);
        btnRun = Theme.Primary("메일 설정 준비", 20, 404, 400, 46); btnRun.Font = Theme.F(12f, FontStyle.Bold);
        btnRun.Click += delegate { Prepare(); };
        colLeft.Controls.Add(btnRun);
        btnTest = Theme.Secondary("연결 테스트", 258, 404, 226, 46); btnTest.Font = Theme.F(10.5f, FontStyle.Bold);
        btnTest.Enabled = false;
        btnTest.Click += delegate { Test(); };
        card.Controls.Add(btnTest);

        card.Controls.Add(L("진행 상태", 20, 18, Theme.F(13f, FontStyle.Bold), Theme.Text));
        // Holds the settings summary that FillInfo rewrites and that Configure passes to
        // MailConfigDialog.
        txtResult = new TextBox { Multiline = true, ReadOnly = true };
        stepFolder = new StepRow("1", "메일 설정 준비", 20, 58);
        stepAbbr = new StepRow("2", "복합기 메일 설정", 20, 150);
        stepTest = new StepRow("3", "연결 테스트", 20, 242);
        stepTest.DetailHeight = 72;
        foreach (StepRow row in new[] { stepFolder, stepAbbr, stepTest }) row.AddTo(card);
        stepFolder.Set(StepRow.Wait, "메일 정보를 입력하고 [메일 설정 준비]를 눌러 주세요.");
        stepAbbr.Set(StepRow.Wait, "복합기 웹 화면에 SMTP 설정을 직접 입력합니다.");
        stepTest.Set(StepRow.Wait, "[연결 테스트]를 누르면 실제 테스트 메일을 보냅니다.");
        btnConfig = Theme.Secondary("복합기 메일 설정", 20, 404, 226, 46); btnConfig.Font = Theme.F(10.5f, FontStyle.Bold);
        btnConfig.Enabled = false;
        btnConfig.Click += delegate { Configure(); };
        card.Controls.Add(btnConfig);
        btnAddress = Theme.Secondary("이메일 주소록 등록 (C3326·N500)", 20, 354, 464, 40);
        btnAddress.Click += delegate { RegisterAddress(); };
        card.Controls.Add(btnAddress);
        // Every input edit goes through FillInfo(null), which is what invalidates an earlier
        // Prepare.
        cboProv.SelectedIndexChanged += delegate { ApplyProvider(); };
        txtMail.TextChanged += delegate { FillInfo(null); };
        txtServer.TextChanged += delegate { FillInfo(null); };
        txtPort.TextChanged += delegate { FillInfo(null); };
        cboSec.SelectedIndexChanged += delegate { FillInfo(null); };
        txtPass.TextChanged += delegate { FillInfo(null); };
        txtTo.TextChanged += delegate { FillInfo(null); };
        // Setting the index fires SelectedIndexChanged, which runs ApplyProvider and fills server,
        // port, security and hint from the fourth Providers row.
        cboProv.SelectedIndex = 3;
    }
    /// <summary>
    /// Each row is laid out as [name, server, port, security, hint]. Selecting p[3] picks the
    /// matching "SSL" or "STARTTLS" item. Writing the text boxes also fires their TextChanged
    /// handlers, so FillInfo runs several times, and the final call leaves the summary current.
    /// </summary>
    void ApplyProvider() { var p = Providers[cboProv.SelectedIndex]; txtServer.Text = p[1]; txtPort.Text = p[2]; cboSec.SelectedItem = p[3]; lblHint.Text = p[4]; FillInfo(null); }
    string LoginId() { return txtMail.Text.Trim(); } // 주소 전체를 ID로 쓰는 것이 일반적
    /// <summary>
    /// A null testLine means a setting changed, so a prepared state is reset to waiting. A non-null
    /// line is a test result: it is placed above the summary and leaves _prepared alone.
    /// </summary>
    void FillInfo(string testLine) {
        if (testLine == null && _prepared) { _prepared = false; btnTest.Enabled = btnConfig.Enabled = false; stepFolder.Set(StepRow.Wait, "설정값이 바뀌었어요. [메일 설정 준비]를 다시 눌러 주세요."); stepAbbr.Set(StepRow.Wait, "변경한 값으로 복합기 SMTP 설정을 확인해 주세요."); stepTest.Set(StepRow.Wait, "설정 적용 후 다시 테스트해 주세요."); }
        // Convert.ToString turns a missing selection into an empty string, which falls through to
        // the "사용 안 함" branch below.
        string sec = Convert.ToString(cboSec.SelectedItem), mail = txtMail.Text.Trim();
        txtResult.Text = (testLine != null ? testLine + "\r\n\r\n" : "\r\n")
            + "  SMTP 서버      " + txtServer.Text.Trim() + "\r\n"
            + "  포트           " + txtPort.Text.Trim() + "\r\n"
            + "  보안 연결      " + (sec == "SSL" ? "SSL/TLS 사용" : sec == "STARTTLS" ? "STARTTLS (TLS) 사용" : "사용 안 함") + "\r\n"
            + "  SMTP 인증      사용\r\n"
            + "  사용자 ID      " + (mail.Length > 0 ? LoginId() : "(메일 주소)") + "\r\n"
            + "  비밀번호       (입력한 비밀번호 / 앱 비밀번호)\r\n"
            + "  보내는 주소    " + (mail.Length > 0 ? mail : "(메일 주소)") + "\r\n"
            + "\r\n  받는 주소      " + (txtTo.Text.Trim().Length > 0 ? txtTo.Text.Trim() : mail) + "\r\n\r\n"
            + "※ 복합기에 465(SSL)가 없으면 포트 587 + STARTTLS로 넣어 보세요.\r\n"
            + "※ 오래된 복합기는 최신 보안(TLS 1.2)을 지원하지 않아 메일 발송이 안 될 수 있어요.";
    }
    bool ValidateSettings() {
        int port; string mail = txtMail.Text.Trim(), to = txtTo.Text.Trim().Length > 0 ? txtTo.Text.Trim() : mail;
        if (txtServer.Text.Trim().Length < 3 || !int.TryParse(txtPort.Text.Trim(), out port) || port < 1 || port > 65535
            || !Regex.IsMatch(mail, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") || !Regex.IsMatch(to, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")
            || txtPass.Text.Length == 0) {
            MessageBox.Show(this, "SMTP 서버·포트·메일 주소·비밀번호를 확인해 주세요.", "안내");
            return false;
        }
        return true;
    }
    void Prepare() {
        if (!ValidateSettings()) return;
        // Runs before _prepared is set so that re-preparing first resets the steps and then marks
        // them ready again.
        FillInfo(null);
        _prepared = true; btnTest.Enabled = btnConfig.Enabled = true;
        stepFolder.Set(StepRow.Ok, "SMTP: " + txtServer.Text.Trim() + ":" + txtPort.Text.Trim() + "\r\n보내는 주소: " + txtMail.Text.Trim());
        stepAbbr.Set(StepRow.Wait, "[복합기 메일 설정]에서 웹 입력 도우미를 여세요."); stepTest.Set(StepRow.Wait, "[연결 테스트]를 누르면 실제 테스트 메일을 보냅니다.");
    }
    /// <summary>
    /// Copies the dialog values before it is disposed. It locks every input so _prepared cannot
    /// change while the background thread runs, then restores the buttons from that unchanged flag.
    /// </summary>
    void RegisterAddress() {
        string ip, name, email;
        bool n500, favorite;
        using (var dialog = new CanonMailDialog(txtTo.Text.Trim())) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            ip = dialog.CopierIp; name = dialog.EntryName; email = dialog.Email;
            n500 = dialog.IsN500;
            favorite = dialog.Favorite;
        }
        SetWorking(true); btnAddress.Enabled = btnRun.Enabled = btnConfig.Enabled = btnTest.Enabled = false;
        foreach (Control c in new Control[] { cboProv, cboSec, txtServer, txtPort, txtMail, txtPass, txtTo }) c.Enabled = false;
        stepAbbr.Set(StepRow.Busy, ip + " 이메일 주소록에 등록 중...", "이메일 주소록 등록");
        var th = new Thread(delegate() {
            string result = null, error = null;
            try {
                // The IsN500 choice picks which registration routine talks to the copier. Its
                // returned text is shown in front of the entry name.
                result = n500
                    ? CopierAbbr.RegisterN500Email(ip, name, email, favorite, _shell.Logger.Write)
                    : CanonAddressBook.RegisterEmail(ip, name, email, _shell.Logger.Write);
            } catch (Exception ex) { error = ex.Message; }
            _shell.Logger.Write(error == null ? "이메일 주소록 등록 확인: " + ip : "이메일 주소록 등록 실패: " + error);
            _shell.UI(delegate {
                // Because ?? binds looser than +, success shows result, name and the follow-up
                // line, while failure shows only the error text.
                stepAbbr.Set(error == null ? StepRow.Ok : StepRow.Fail,
                    error ?? result + " [" + name + "] 등록 완료"
                    + "\r\n복합기에서 실제 이메일 스캔을 확인해 주세요.", "이메일 주소록 등록");
                SetWorking(false); btnAddress.Enabled = btnRun.Enabled = true; btnConfig.Enabled = btnTest.Enabled = _prepared;
                foreach (Control c in new Control[] { cboProv, cboSec, txtServer, txtPort, txtMail, txtPass, txtTo }) c.Enabled = true;
            });
        });
        th.IsBackground = true; th.Start();
    }
    /// <summary>
    /// Step 2 is marked done only when the dialog returns OK; cancelling leaves it as it was.
    /// </summary>
    void Configure() {
        if (!_prepared) return;
        using (var dlg = new MailConfigDialog(txtResult.Text))
            if (dlg.ShowDialog(this) == DialogResult.OK) stepAbbr.Set(StepRow.Ok, "사용자 확인: 복합기 SMTP 설정 직접 완료\r\n복합기에서 실제 메일 스캔도 확인해 주세요.");
    }
    // SMTP에 직접 접속해 테스트 메일을 보낸다. 성공 = 설정이 맞다는 증거.
    void Test() {
        // Repeats the validation with separate messages so the user learns which field is wrong.
        if (!_prepared) return;
        string host = txtServer.Text.Trim(), mail = txtMail.Text.Trim(), pass = txtPass.Text, to = txtTo.Text.Trim().Length > 0 ? txtTo.Text.Trim() : mail;
        int port; string sec = Convert.ToString(cboSec.SelectedItem);
        if (host.Length < 3 || !int.TryParse(txtPort.Text.Trim(), out port) || port < 1 || port > 65535) { MessageBox.Show(this, "SMTP 서버와 포트를 확인해 주세요.", "안내"); return; }
        if (!Regex.IsMatch(mail, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") || !Regex.IsMatch(to, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) { MessageBox.Show(this, "메일 주소를 정확히 입력해 주세요.", "안내"); return; }
        if (pass.Length == 0) { MessageBox.Show(this, "비밀번호(또는 앱 비밀번호)를 입력해 주세요.", "안내"); return; }
        var logins = new List<string>(); logins.Add(mail); string prefix = mail.Substring(0, mail.IndexOf('@')); if (!logins.Contains(prefix)) logins.Add(prefix);
        btnTest.Enabled = false; btnRun.Enabled = btnConfig.Enabled = btnAddress.Enabled = false;
        foreach (Control c in new Control[] { cboProv, cboSec, txtServer, txtPort, txtMail, txtPass, txtTo }) c.Enabled = false;
        SetWorking(true);
        stepTest.Set(StepRow.Busy, "SMTP 로그인 및 테스트 메일 전송 중..."); FillInfo("  테스트 메일 보내는 중...");
        var th = new Thread(delegate() {
            string chosen = null, lastErr = null;
            // The first login the server accepts wins. An SmtpAuthException moves on to the next
            // candidate. Any other error stops the loop, since connection or TLS problems would
            // repeat with another ID.
            foreach (string login in logins) {
                try { SmtpTest.Send(host, port, sec, login, pass, mail, to); chosen = login; break; }
                catch (SmtpAuthException ex) { lastErr = ex.Message; }
                catch (Exception ex) { lastErr = ex.Message; break; }
            }
            string line;
            if (chosen != null) {
                line = "✔ 테스트 메일을 보냈어요! " + to + " 받은편지함(스팸함)을 확인해 주세요.";
                _shell.Logger.Write("메일 스캔 테스트 성공 (" + host + ":" + port + " " + sec + ")");
            }
            else {
                line = "⚠ 메일 보내기 실패\r\n  " + lastErr;
                _shell.Logger.Write("메일 스캔 테스트 실패 (" + host + ":" + port + " " + sec + "): " + lastErr);
            }
            // A separate local holds the accepted login for the UI delegate.
            string final = chosen;
            _shell.UI(delegate {
                SetWorking(false); btnTest.Enabled = true; btnRun.Enabled = btnConfig.Enabled = btnAddress.Enabled = true;
                foreach (Control c in new Control[] { cboProv, cboSec, txtServer, txtPort, txtMail, txtPass, txtTo }) c.Enabled = true;
                stepTest.Set(final != null ? StepRow.Ok : StepRow.Fail, final != null ? "SMTP 서버가 테스트 메일을 접수했어요.\r\n받은편지함·스팸함에서 도착 여부를 확인해 주세요." : "메일 보내기 실패: " + lastErr);
                // Passing a non-null line shows the result without clearing _prepared.
                FillInfo(line);
                // FillInfo always lists the full address as user ID. When only the local part
                // worked, that summary line is rewritten to the login the server actually
                // accepted.
                if (final != null && final != mail) txtResult.Text = txtResult.Text.Replace("  사용자 ID      " + mail, "  사용자 ID      " + final);
            });
        });
        th.IsBackground = true; th.Start();
    }
}

/// <summary>
/// Raised only for rejections at the username or password stage, which lets Test retry with another
/// login form.
/// </summary>
internal class SmtpAuthException : Exception { public SmtpAuthException(string m) : base(m) { } }

static class SmtpTest {
    /// <summary>
    /// Opens one connection per call and waits 8 seconds to connect, with 15-second read and write
    /// timeouts after that. "SSL" wraps TLS before the greeting, "STARTTLS" upgrades after the
    /// first EHLO, and any other value stays plain text.
    /// </summary>
    public static void Send(string host, int port, string sec, string user, string pass, string from, string to) {
        using (var tc = new TcpClient()) {
            var ar = tc.BeginConnect(host, port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(8000)) throw new Exception("메일 서버(" + host + ":" + port + ")에 연결하지 못했어요. 주소·포트를 확인하거나 백신/공유기의 차단 여부를 확인해 주세요.");
            try { tc.EndConnect(ar); } catch (Exception ex) { throw new Exception("메일 서버에 연결하지 못했어요: " + ex.Message); }
            Stream st = tc.GetStream(); st.ReadTimeout = 15000; st.WriteTimeout = 15000;
            // Implicit TLS means the server's 220 greeting is read through the encrypted stream.
            if (sec == "SSL") st = Tls(st, host);
            Expect(st, 220, "서버 응답");
            Cmd(st, "EHLO meltatra-scan-test", 250, "EHLO");
            // After STARTTLS the session restarts, so EHLO must be sent again over TLS before AUTH
            // is offered.
            if (sec == "STARTTLS") { Cmd(st, "STARTTLS", 220, "STARTTLS"); st = Tls(st, host); Cmd(st, "EHLO meltatra-scan-test", 250, "EHLO"); }
            // AUTH LOGIN
            Write(st, "AUTH LOGIN");
            // A server that does not offer AUTH LOGIN fails with a plain Exception, so no second
            // login is tried.
            string r = Read(st); if (!r.StartsWith("334")) throw new Exception("이 서버는 로그인 방식(AUTH LOGIN)을 지원하지 않아요: " + r);
            Write(st, B64(user)); r = Read(st); if (!r.StartsWith("334")) throw new SmtpAuthException(AuthMsg(r));
            Write(st, B64(pass)); r = Read(st); if (!r.StartsWith("235")) throw new SmtpAuthException(AuthMsg(r));
            Cmd(st, "MAIL FROM:<" + from + ">", 250, "보내는 주소");
            // Both 250 and 251 mean the recipient was accepted.
            Write(st, "RCPT TO:<" + to + ">"); r = Read(st); if (!r.StartsWith("250") && !r.StartsWith("251")) throw new Exception("받는 주소가 거부됐어요: " + r);
            Cmd(st, "DATA", 354, "DATA");
            string body = Settings.CompanyName + " " + Settings.ProductName + " 스캔 메일 테스트입니다.\r\n"
                + "이 메일이 도착했다면 복합기에 같은 설정을 넣으면 됩니다.\r\n\r\n"
                + "PC: " + Environment.MachineName + "\r\n시각: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\r\n문의: " + Settings.Phone;
            // The sender's domain forms the right side of the generated Message-ID.
            string domain = from.Substring(from.IndexOf('@') + 1);
            var msg = new StringBuilder();
            msg.Append("From: <" + from + ">\r\n");
            msg.Append("To: <" + to + ">\r\n");
            // The subject is an RFC 2047 base64 encoded-word so non-ASCII text survives in the
            // header.
            msg.Append("Subject: =?UTF-8?B?" + B64("[" + Settings.CompanyName + "] 스캔 메일 테스트") + "?=\r\n");
            // The Date header uses UTC and the invariant culture so day and month names come out
            // in English, as the mail header format expects.
            msg.Append("Date: " + DateTime.UtcNow.ToString("ddd, dd MMM yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " +0000\r\n");
            msg.Append("Message-ID: <" + Guid.NewGuid().ToString("N") + "@" + domain + ">\r\n");
            msg.Append("MIME-Version: 1.0\r\nContent-Type: text/plain; charset=UTF-8\r\nContent-Transfer-Encoding: base64\r\n\r\n");
            // The base64 body is split into lines of at most 76 characters: a 200-character string
            // gives lines of 76, 76 and 48.
            string b64 = B64(body); for (int i = 0; i < b64.Length; i += 76) msg.Append(b64.Substring(i, Math.Min(76, b64.Length - i)) + "\r\n");
            // Write adds CRLF, so the message ends with a line holding only "." as SMTP requires.
            // No header or base64 line starts with a dot, so no dot-stuffing is needed.
            msg.Append(".");
            Cmd(st, msg.ToString(), 250, "메일 내용 전송");
            // The mail has already been accepted at this point, so a failing QUIT is ignored.
            try { Write(st, "QUIT"); } catch { }
        }
    }
    static string AuthMsg(string r) { return "로그인 실패: 아이디/비밀번호를 확인하거나, 메일 설정에서 SMTP 사용을 켜고 앱 비밀번호를 써 주세요.\r\n  (" + r + ")"; }
    static Stream Tls(Stream inner, string host) {
        var ssl = new SslStream(inner, false);
        // The host name is used for the server certificate check, TLS 1.0 to 1.2 are allowed, and
        // certificate revocation is not checked.
        try { ssl.AuthenticateAsClient(host, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false); }
        catch (Exception ex) { throw new Exception("보안 연결(SSL/TLS)에 실패했어요. 포트와 보안 방식(465=SSL, 587=STARTTLS)을 확인해 주세요.\r\n  (" + ex.Message + ")"); }
        return ssl;
    }
    static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }
    /// <summary>
    /// Each command gets CRLF and is flushed at once so the server sees it before Read waits.
    /// </summary>
    static void Write(Stream s, string line) { byte[] b = Encoding.UTF8.GetBytes(line + "\r\n"); s.Write(b, 0, b.Length); s.Flush(); }
    // 멀티라인 응답(250-... )을 읽어 전체 문자열로 반환
    static string Read(Stream s) {
        var all = new StringBuilder();
        while (true) {
            var line = new System.Collections.Generic.List<byte>();
            int ch;
            while ((ch = s.ReadByte()) >= 0 && ch != '\n') if (ch != '\r') line.Add((byte)ch);
            if (ch < 0 && line.Count == 0) throw new Exception("메일 서버가 연결을 끊었어요.");
            string l = Encoding.UTF8.GetString(line.ToArray());
            all.Append(l).Append(' ');
            if (l.Length >= 4 && l[3] == '-') continue; // 이어서 옴
            break;
        }
        return all.ToString().Trim();
    }
    /// <summary>
    /// Checks only the leading code text, which also works for joined multi-line replies because
    /// they start with the code.
    /// </summary>
    static void Expect(Stream s, int code, string what) { string r = Read(s); if (!r.StartsWith(code.ToString())) throw new Exception(what + " 오류: " + r); }
    static void Cmd(Stream s, string line, int code, string what) { Write(s, line); Expect(s, code, what); }
}
}
