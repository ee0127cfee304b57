/*
 * Sets up FTP scanning into a folder on this PC, in one of two modes chosen by cboServer. Index 0
 * configures a server, account and folder through FtpScan.Run, while index 1 only checks login and
 * storage location on a server that is already running. After Run or CheckExisting succeeds, the
 * applied values live in _path, _user, _pass, _port, _root and _host. Changed compares the text
 * boxes against them, and Register and Test work only while they still match. Long work runs on
 * background threads and reports back through _shell.UI, where step rows and buttons are updated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PrinterSetup
{
    // FTP 스캔 설정: 이 PC에 FTP 서버를 띄워 복합기 스캔을 저장 폴더로 받습니다.
    internal class FtpScanPanel : ScanPanelBase
    {
        TextBox txtPath, txtUser, txtPass, txtPort, txtRoot;
        ComboBox cboServer;
        Label lblHint; string _root = "/";
        CheckBox chkShortcut;
        Button btnRun, btnAbbr, btnTest, btnStart, btnStop, btnHistory;
        Label lblServer;
        StepRow stepFolder, stepAbbr, stepTest;
        /// <summary>
        /// Last applied settings; _path stays null until Run or CheckExisting succeeds, and a null
        /// _path makes Changed report a change, which keeps Register and Test disabled.
        /// </summary>
        string _path, _user, _pass, _host; int _port; bool _busy;
        readonly bool _compact;
        /// <summary>
        /// Existing mode is the second combo item; SelectedIndex 0 means the new-server mode.
        /// </summary>
        bool Existing { get { return cboServer.SelectedIndex == 1; } }

        public FtpScanPanel(MainForm shell) : this(shell, false) { }
        /// <summary>
        /// Both cards are always built, so code that sets step rows or right-side buttons works in
        /// either mode; compact mode simply never adds the right card to Controls.
        /// </summary>
        public FtpScanPanel(MainForm shell, bool compact) : base(shell)
        {
            _compact = compact;
            var left = Theme.CardPanel(20, 4, 440, 466);
            var right = Theme.CardPanel(476, 4, 504, 466);
            Controls.Add(left);
            // In compact mode the right card has no parent, so the Disposed handler further down
            // disposes it explicitly.
            if (!compact) Controls.Add(right);
            if (compact)
            {
                BackColor = Color.White;
                left.Location = Point.Empty;
            }

            left.Controls.Add(L(compact ? "MELTATRA FTP Setting" : "FTP 스캔 · 복합기 → 이 PC 저장 폴더",
                20, 18, Theme.F(13, FontStyle.Bold), Theme.Text));
            lblHint = L("MELTATRA 서버를 만들거나 기존 FTP 서버를 사용합니다.\r\n기존 서버 모드는 로그인·저장 위치를 검사합니다.", 20, 50, Theme.F(9), Theme.Muted);
            left.Controls.Add(lblHint);

            left.Controls.Add(L("서버 방식", 20, 90, Theme.F(9.5f), Theme.Text));
            cboServer = new ComboBox { Location = new Point(126, 86), Width = 296, DropDownStyle = ComboBoxStyle.DropDownList };
            cboServer.Items.AddRange(new object[] { "MELTATRA FTP 서버 설정", "기존 FTP 서버 사용 (교세라 등)" });
            cboServer.SelectedIndex = 0;
            left.Controls.Add(cboServer);

            txtPath = Row(left, "저장 폴더", 134, @"C:\Scan");
            txtPath.Width = 230;
            var browse = Theme.Secondary("찾기", 362, 129, 60, 28);
            browse.Click += (_, __) =>
            {
                // Folder browsing is ignored while a background action runs, because its result
                // would change an input that the running action has already read.
                if (_busy) return;
                using (var dlg = new FolderBrowserDialog { SelectedPath = txtPath.Text })
                    if (dlg.ShowDialog(this) == DialogResult.OK) txtPath.Text = dlg.SelectedPath;
            };
            left.Controls.Add(browse);
            txtUser = Row(left, "스캔 계정", 174, "scan");
            // The account name is fixed to "scan" in new-server mode; ApplyMode unlocks it only
            // for an existing server.
            txtUser.ReadOnly = true;
            txtPass = Row(left, "비밀번호", 214, "");
            txtPass.UseSystemPasswordChar = true;
            txtPort = Row(left, "포트", 254, "21"); txtPort.Width = 80;
            left.Controls.Add(L("FTP 경로", 220, 254, Theme.F(9), Theme.Text));
            txtRoot = new TextBox { Location = new Point(300, 250), Width = 120, Text = "/", ReadOnly = true };
            left.Controls.Add(txtRoot);
            chkShortcut = new CheckBox { Text = "바탕화면에 스캔폴더 바로가기", Checked = true, AutoSize = true,
                BackColor = Theme.Card, Location = new Point(126, 284) };
            left.Controls.Add(chkShortcut);

            // 서버 제어·수신 기록
            lblServer = L("FTP 서버: 상태 확인 전", 20, 310, Theme.F(9.5f), Theme.Muted);
            lblServer.AutoSize = false; lblServer.Size = new Size(400, 32);
            left.Controls.Add(lblServer);
            btnStart = Theme.Secondary("서버 시작", 20, 350, 124, 32);
            btnStop = Theme.Secondary("서버 중지", 158, 350, 124, 32);
            btnHistory = Theme.Secondary("수신 기록", 296, 350, 124, 32);
            left.Controls.Add(btnStart); left.Controls.Add(btnStop); left.Controls.Add(btnHistory);
            btnStart.Click += (_, __) => ManageServer(true);
            btnStop.Click += (_, __) => ManageServer(false);
            btnHistory.Click += (_, __) => ShowHistory();
            // Profile loading and detection run only with a shell. DetectExisting may switch the
            // combo to index 1, which fires SelectedIndexChanged and therefore ApplyMode.
            Load += (_, __) => { if (_shell != null) { LoadServerProfile(); DetectExisting(); } };
            Disposed += (_, __) => { if (compact) right.Dispose(); };

            btnRun = Theme.Primary("스캔 폴더 만들기", 20, 404, 400, 46);
            btnRun.Font = Theme.F(12, FontStyle.Bold);
            btnRun.Click += (_, __) => Run();
            left.Controls.Add(btnRun);

            right.Controls.Add(L("진행 상태", 20, 18, Theme.F(13, FontStyle.Bold), Theme.Text));
            stepFolder = new StepRow("1", "스캔 폴더 만들기", 20, 58);
            stepAbbr = new StepRow("2", "복합기 주소록 등록", 20, 150);
            stepTest = new StepRow("3", "연결 테스트", 20, 242);
            stepTest.DetailHeight = 120;
            foreach (var s in new[] { stepFolder, stepAbbr, stepTest }) s.AddTo(right);
            stepFolder.Set(StepRow.Wait, "왼쪽에서 [스캔 폴더 만들기]를 눌러 주세요.");
            stepAbbr.Set(StepRow.Wait, "폴더를 만든 뒤 FTP 주소록 등록을 진행해 주세요.");
            stepTest.Set(StepRow.Wait, "FTP 로그인·파일 쓰기를 확인합니다.");

            btnAbbr = Theme.Secondary("복합기 주소록에 등록", 20, 404, 226, 46);
            btnAbbr.Font = Theme.F(10.5f, FontStyle.Bold);
            btnAbbr.Enabled = false;
            btnAbbr.Click += (_, __) => Register();
            right.Controls.Add(btnAbbr);

            btnTest = Theme.Secondary("연결 테스트", 258, 404, 226, 46);
            btnTest.Font = Theme.F(10.5f, FontStyle.Bold);
            btnTest.Enabled = false;
            btnTest.Click += (_, __) => Test();
            right.Controls.Add(btnTest);

            // Switching mode forgets the applied state and the password, so nothing checked under
            // one mode is reused under the other.
            cboServer.SelectedIndexChanged += (_, __) => { _path = null; txtPass.Clear(); ApplyMode(); };
            foreach (TextBox field in new[] { txtPath, txtUser, txtPass, txtPort, txtRoot })
                field.TextChanged += (_, __) =>
                {
                    // Before anything has been applied there is no earlier result to invalidate,
                    // so the step rows are left alone.
                    if (_path == null) return;
                    if (Changed())
                    {
                        stepFolder.Set(StepRow.Wait, Existing ? "입력값이 바뀌었어요. [기존 FTP 연결 확인]을 다시 진행해 주세요." : "입력값이 바뀌었어요. [스캔 폴더 만들기]로 적용해 주세요.");
                        stepAbbr.Set(StepRow.Wait, "설정 적용 후 FTP 주소록 값을 다시 확인해 주세요.");
                        stepTest.Set(StepRow.Wait, "설정값이 바뀌어 다시 확인이 필요해요.");
                    }
                    // Compact mode hides the step rows, so the status label carries the re-apply
                    // message instead.
                    if (compact && Changed()) lblServer.Text = Existing
                        ? "입력값이 바뀌었어요. 기존 FTP 연결을 다시 확인해 주세요."
                        : "입력값이 바뀌었어요. [스캔 폴더 만들기]로 적용해 주세요.";
                    // Re-running SetBusy with the current flag re-evaluates Changed, which
                    // disables Register and Test as soon as an input differs from the applied
                    // values.
                    SetBusy(_busy);
                };
        }

        private void ApplyMode()
        {
            txtUser.ReadOnly = !Existing;
            txtRoot.ReadOnly = !Existing;
            chkShortcut.Enabled = !Existing;
            // The desktop shortcut option belongs only to the new-server setup and is unchecked
            // and locked for an existing server.
            chkShortcut.Checked = !Existing;
            if (!Existing) { txtUser.Text = "scan"; txtRoot.Text = "/"; }
            btnRun.Text = Existing ? "기존 FTP 연결 확인" : "스캔 폴더 만들기";
            btnStart.Text = Existing ? "교세라 설정" : "서버 시작";
            btnHistory.Text = Existing ? "저장 폴더 열기" : "수신 기록";
            stepFolder.Set(StepRow.Wait, Existing
                ? "기존 서버에 계정·폴더를 등록한 뒤 [기존 FTP 연결 확인]을 누르세요."
                : "[스캔 폴더 만들기]로 MELTATRA FTP를 설정하세요.");
            stepAbbr.Set(StepRow.Wait, "연결 확인 후 FTP 주소록 입력 도우미를 사용할 수 있어요.");
            stepTest.Set(StepRow.Wait, "로그인·시험 파일 업로드·실제 저장 위치를 확인합니다.");
            SetBusy(false);
            // The status line is refreshed for the new mode; RefreshServerStatus drops its result
            // if the mode changes again before it finishes.
            if (_shell != null) RefreshServerStatus();
        }

        private void DetectExisting()
        {
            // If the program listening on port 21 has this name, existing mode is selected; any
            // failure of the lookup is ignored, leaving the new-server mode.
            try { if (FtpExternal.PortOwner(21).Equals("NsCatCom", StringComparison.OrdinalIgnoreCase)) cboServer.SelectedIndex = 1; }
            catch { }
        }

        private void OpenExistingSettings()
        {
            MessageBox.Show(this,
                "교세라 설정 화면에서 저장 폴더와 수신 번호·계정·암호를 확인하거나 등록해 주세요.\r\n" +
                "PNR에는 같은 실제 저장 폴더와 FTP 로그인 값·경로를 입력하세요.\r\n" +
                "Windows 계정 scan과 교세라 유틸리티의 로그인은 별개일 수 있어요.",
                "기존 교세라 서버 사용");
            // Errors from opening the external settings are shown to the user rather than
            // propagated.
            try { FtpExternal.OpenKyocera(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "교세라 설정"); }
        }

        /// <summary>
        /// All inputs are validated on the calling thread before SetBusy, so a bad input returns
        /// without locking the panel.
        /// </summary>
        private void CheckExisting()
        {
            string path, root;
            string user = txtUser.Text.Trim(), pass = txtPass.Text;
            try
            {
                path = LocalScanSettings.LocalPath(txtPath.Text.Trim());
                root = FtpConnectionTest.FtpExternalPath(txtRoot.Text);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "입력값 확인"); return; }
            int port;
            // The port must parse and lie in 1–65535, so "0" or "70000" is rejected; a user name
            // is required, but the password may be empty here.
            if (!int.TryParse(txtPort.Text, out port) || port < 1 || port > 65535 || user.Length == 0)
            {
                MessageBox.Show(this, "기존 FTP 서버의 사용자명과 포트를 입력하세요."); return;
            }
            // The host is resolved once before the thread starts and is stored only if the check
            // passes.
            string host = FirstIp();
            SetBusy(true);
            lblServer.Text = "기존 FTP 로그인·파일 저장 위치 확인 중...";
            stepFolder.Set(StepRow.Busy, "기존 서버 확인 중...");
            new Thread(() =>
            {
                string error = FtpConnectionTest.Check(host, port, path, user, pass, root);
                _shell.UI(() =>
                {
                    if (IsDisposed) return;
                    if (error == null)
                    {
                        // The fields are assigned before the text boxes are rewritten, so the
                        // TextChanged handlers compare against the new values instead of resetting
                        // the steps.
                        _path = path; _user = user; _pass = pass; _port = port; _root = root; _host = host;
                        txtPath.Text = path; txtPort.Text = port.ToString(); txtRoot.Text = root;
                        stepFolder.Set(StepRow.Ok, "기존 FTP 로그인·선택한 저장 위치 확인 정상");
                    }
                    else
                    {
                        _path = null;
                        stepFolder.Set(StepRow.Fail, error);
                    }
                    SetBusy(false);
                    lblServer.Text = error == null ? "기존 FTP 로그인·저장 위치 정상" : "기존 FTP 연결 확인 실패";
                    // Success is announced by dialog only in compact mode, because the step row
                    // shows it otherwise; failures always get a dialog.
                    if (_compact || error != null)
                        MessageBox.Show(this, error ?? "기존 FTP 서버에 로그인하고 선택한 폴더에 파일을 저장하는 검사에 성공했어요.\r\n실제 복합기 스캔 수신은 별도로 확인해 주세요.", "기존 FTP 연결 확인");
                });
            }) { IsBackground = true }.Start();
        }

        private void LoadServerProfile()
        {
            try
            {
                var profile = FtpProfile.Load(FtpProfile.FileName);
                // The password is not restored from the profile, so the user must type it before
                // applying.
                if (profile != null) { txtPath.Text = profile.Folder; txtPort.Text = profile.Port.ToString(); txtUser.Text = profile.User; stepFolder.Set(StepRow.Wait, "이전 FTP 설정을 불러왔어요. 비밀번호 입력 후 적용해 주세요."); }
            }
            catch (Exception ex) { lblServer.Text = ex.Message; return; }
            RefreshServerStatus();
        }

        private void RefreshServerStatus()
        {
            // Mode and port are read here, before the thread starts; a port box that does not
            // parse falls back to 21.
            int port; bool existing = Existing;
            if (!int.TryParse(txtPort.Text, out port)) port = 21;
            new Thread(() =>
            {
                string status;
                try
                {
                    if (existing)
                    {
                        string owner = FtpExternal.PortOwner(port);
                        // An empty owner name is shown as no listening port.
                        status = "기존 FTP 서버: " + (owner.Length == 0 ? "대기 포트 없음" : owner + " · " + port + "번");
                    }
                    else status = FtpServerManager.Status();
                }
                catch (Exception ex) { status = ex.Message; }
                // The result is discarded if the panel is gone, the mode has changed since the
                // query, or an action is running whose progress text it would overwrite.
                _shell.UI(() => { if (!IsDisposed && existing == Existing && !_busy) lblServer.Text = status; });
            }) { IsBackground = true }.Start();
        }

        private void ManageServer(bool start)
        {
            if (_busy) return;
            // In existing mode, "start" opens the external server's settings and "stop" does
            // nothing, since the button is disabled there anyway.
            if (Existing) { if (start) OpenExistingSettings(); return; }
            SetBusy(true);
            lblServer.Text = start ? "FTP 서버 시작 중..." : "FTP 서버 중지 중...";
            new Thread(() =>
            {
                string error = null;
                try { if (start) FtpServerManager.Start(); else FtpServerManager.Stop(); } catch (Exception ex) { error = ex.Message; }
                _shell.UI(() =>
                {
                    if (IsDisposed) return;
                    SetBusy(false);
                    if (error != null) MessageBox.Show(this, error, "FTP 서버");
                    // The status is re-queried after start or stop, including after a failure.
                    RefreshServerStatus();
                });
            }) { IsBackground = true }.Start();
        }

        private void ShowHistory()
        {
            if (_busy) return;
            // In existing mode the button opens the storage folder instead of the server log; a
            // missing folder is reported through the same catch.
            if (Existing)
            {
                try
                {
                    string localPath = LocalScanSettings.LocalPath(txtPath.Text);
                    if (!Directory.Exists(localPath)) throw new Exception("저장 폴더가 아직 없어요. 기존 서버에서 폴더를 등록해 주세요.");
                    // UseShellExecute lets the shell open the directory path with its default
                    // handler.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(localPath) { UseShellExecute = true });
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message); }
                return;
            }
            SetBusy(true);
            new Thread(() =>
            {
                string history;
                try { history = FtpServerManager.History(); } catch (Exception ex) { history = ex.Message; }
                _shell.UI(() =>
                {
                    if (IsDisposed) return;
                    SetBusy(false);
                    RefreshServerStatus();
                    using (var form = new Form { Text = "FTP 파일 수신 기록 · 최근 7개 로그 / 최대 100건", ClientSize = new Size(720, 400), StartPosition = FormStartPosition.CenterParent, Font = Theme.F(9.5f) })
                    {
                        // Log text and errors land in the same read-only box, since a failed
                        // History call stores its message in history.
                        form.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Text = history + "\r\n\r\n연결 테스트용 파일은 제외됩니다. 로그 기록은 지연될 수 있어요." });
                        form.ShowDialog(this);
                    }
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The path is compared case-insensitively after trimming one trailing-backslash run, so
        /// "C:\Scan\" matches "C:\Scan"; the other fields must match exactly, and the port text is
        /// trimmed before comparing to _port.
        /// </summary>
        private bool Changed() { return _path == null || !txtPath.Text.Trim().TrimEnd('\\').Equals(_path, StringComparison.OrdinalIgnoreCase) || txtUser.Text.Trim() != _user || txtPass.Text != _pass || txtPort.Text.Trim() != _port.ToString() || txtRoot.Text.Trim() != _root; }
        private void SetBusy(bool busy)
        {
            _busy = busy;
            SetWorking(busy);
            btnRun.Enabled = !busy;
            btnStart.Enabled = btnHistory.Enabled = !busy;
            // Stopping applies only to the server this panel manages, so it stays disabled in
            // existing mode.
            btnStop.Enabled = !busy && !Existing;
            cboServer.Enabled = !busy;
            chkShortcut.Enabled = !busy && !Existing;
            // Register and Test require both an idle panel and inputs identical to the last
            // applied values.
            btnAbbr.Enabled = btnTest.Enabled = !busy && !Changed();
            foreach (TextBox field in new[] { txtPath, txtUser, txtPass, txtPort, txtRoot }) field.Enabled = !busy;
        }
        /// <summary>
        /// Returns true only when settings were applied and nothing has changed since; otherwise it
        /// marks the test step as failed with a hint about which button to press.
        /// </summary>
        private bool Ready()
        {
            if (_path != null && !Changed()) return true;
            stepTest.Set(StepRow.Fail, Existing ? "[기존 FTP 연결 확인]을 먼저 진행해 주세요." : "[스캔 폴더 만들기]로 현재 입력값을 먼저 적용해 주세요.");
            return false;
        }

        // 스캔 폴더 만들기: FTP 서버·계정·폴더 설정
        private void Run()
        {
            // Existing mode only verifies the external server; the rest of this method creates the
            // local setup.
            if (Existing) { CheckExisting(); return; }
            string path;
            string user = txtUser.Text.Trim(), pass = txtPass.Text;
            try { path = LocalScanSettings.LocalPath(txtPath.Text.Trim()); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "저장 폴더"); return; }
            // The account must pass ValidUser, must not be the signed-in Windows user, and needs a
            // password of at least four characters.
            if (!ValidUser(user) || user.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase) || pass.Length < 4)
            {
                MessageBox.Show(this, "스캔 계정과 4자 이상의 비밀번호를 확인해 주세요.", "안내"); return;
            }
            int port;
            // Beyond the 1–65535 range, ports 50000 through 50100 are also refused.
            if (!int.TryParse(txtPort.Text.Trim(), out port) || port < 1 || port > 65535 || (port >= 50000 && port <= 50100))
            { MessageBox.Show(this, "FTP 포트 번호를 확인해 주세요. (보통 21)", "안내"); return; }
            try
            {
                // The account check runs synchronously before the panel is locked. On a password
                // mismatch the user can reset it or cancel, and cancelling leaves everything
                // unchanged.
                if (ScanCommon.CheckUser(user, pass) == ScanCommon.UserMismatch)
                {
                    if (MessageBox.Show(this,
                            "기존 스캔 계정의 비밀번호와 달라요. 입력한 비밀번호로 변경할까요?\r\n기존 복합기 주소록의 비밀번호도 수정해야 합니다.",
                            "스캔 계정", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    ScanCommon.ResetPassword(user, pass);
                }
            }
            catch (Exception ex)
            {
                stepFolder.Set(StepRow.Fail, "스캔 계정을 확인하지 못했어요: " + ex.Message);
                if (_compact) MessageBox.Show(this, ex.Message, "FTP 설정 오류");
                return;
            }
            // The checkbox is read on this thread because the worker thread must not touch
            // controls.
            bool shortcut = chkShortcut.Checked;
            SetBusy(true);
            stepFolder.Set(StepRow.Busy, "FTP 서버·폴더 설정 중입니다...");
            if (_compact) { lblServer.Text = "FTP 서버·폴더 설정 중입니다..."; btnRun.Text = "설정 중 · 잠시만 기다려 주세요"; }
            new Thread(() =>
            {
                string error = null, notes = null;
                try
                {
                    // Progress lines go to the shell logger; any notes in the result are joined
                    // for display after success.
                    FtpScanResult result = FtpScan.Run(path, user, pass, port, shortcut, _shell.Logger.Write);
                    if (result.Notes.Count > 0) notes = string.Join("\r\n", result.Notes);
                }
                catch (Exception ex) { error = ex.Message; _shell.Logger.Write("FTP 설정 실패: " + error); }
                _shell.UI(() =>
                {
                    if (error == null)
                    {
                        // The new-server setup always serves from the FTP root, so _root is reset
                        // to "/" regardless of the root box.
                        _path = path; _user = user; _pass = pass; _port = port; _root = "/";
                        _host = FirstIp();
                        txtPath.Text = path; txtPort.Text = port.ToString();
                        stepFolder.Set(StepRow.Ok, "현재 PC: " + Environment.MachineName + "\r\n저장 폴더: " + path);
                        stepAbbr.Set(StepRow.Wait, "[복합기 주소록에 등록]에서 C3326·N500 자동 등록 또는 웹 도우미를 선택하세요.");
                        stepTest.Set(StepRow.Wait, "[연결 테스트]로 FTP 로그인·파일 쓰기를 확인해 주세요.");
                    }
                    else stepFolder.Set(StepRow.Fail, error);
                    SetBusy(false);
                    // Restores the label that compact mode replaced while the setup ran.
                    btnRun.Text = "스캔 폴더 만들기";
                    RefreshServerStatus();
                    if (_compact)
                        MessageBox.Show(this, error == null
                                ? "FTP 설정을 적용했어요.\r\n저장 폴더: " + path + (notes == null ? "" : "\r\n\r\n" + notes)
                                : error,
                            error == null ? "MELTATRA FTP Setting" : "FTP 설정 오류", MessageBoxButtons.OK,
                            error == null ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                    else if (notes != null) MessageBox.Show(this, notes, "FTP 설정 안내");
                });
            }) { IsBackground = true }.Start();
        }

        // 복합기 주소록 도우미: 자동 등록 또는 직접 입력 안내
        private void Register()
        {
            // Registration uses the applied fields, not the text boxes, so it requires a
            // successful, unchanged apply first.
            if (!Ready()) return;
            using (var dlg = new FtpAddressDialog(_host, _port, _user, _pass, _root))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string host = dlg.Host;
                // Manual entry is recorded on the user's word alone; no device is contacted and
                // only the chosen host is kept.
                if (!dlg.AutoRegister)
                {
                    _host = host;
                    stepAbbr.Set(StepRow.Ok, "사용자 확인: FTP 주소록 직접 등록 완료\r\n받을 PC: " + _host + ", 경로: " + _root);
                    _shell.Logger.Write("FTP 주소록 직접 등록 완료 (사용자 확인), 받을 PC: " + _host);
                    return;
                }
                string copier = dlg.CopierIp;
                string name = dlg.EntryName;
                // Dialog values are copied before the dialog is disposed at the end of the using
                // block, which happens while the worker thread may still run.
                bool n500 = dlg.IsN500, favorite = dlg.Favorite;
                SetBusy(true);
                stepAbbr.Set(StepRow.Busy, copier + " FTP 주소록 등록 중...");
                new Thread(() =>
                {
                    string result = null, error = null;
                    try
                    {
                        // IsN500 selects the CopierAbbr path, which also takes the favorite flag;
                        // otherwise the Canon address book call is used without it.
                        result = n500
                            ? CopierAbbr.RegisterN500Ftp(copier, name, host, _port, _root, _user, _pass,
                                favorite, _shell.Logger.Write)
                            : CanonAddressBook.RegisterFtp(copier, name, host, _port, _root, _user, _pass, _shell.Logger.Write);
                    }
                    catch (Exception ex) { error = ex.Message; }
                    _shell.Logger.Write(error == null ? "FTP 원터치 등록 확인: " + copier + ", 이름 " + name
                                                      : "FTP 주소록 등록 실패: " + error);
                    _shell.UI(() =>
                    {
                        if (error == null)
                        {
                            // The chosen host replaces _host only after a successful registration,
                            // so a failure keeps the earlier host for Test.
                            _host = host;
                            stepAbbr.Set(StepRow.Ok, result + " [" + name
                                + "] 등록 완료\r\n받을 PC: " + host + ", 포트: " + _port + ", 경로: " + _root);
                            stepTest.Set(StepRow.Wait, "[연결 테스트]로 PC FTP 서버를 확인하고 실제 스캔해 주세요.");
                        }
                        else stepAbbr.Set(StepRow.Fail, error);
                        SetBusy(false);
                    });
                }) { IsBackground = true }.Start();
            }
        }

        // 연결 테스트: 이 PC FTP 로그인 → 파일 쓰기 → 저장 위치 확인
        private void Test()
        {
            if (!Ready()) return;
            SetBusy(true);
            stepTest.Set(StepRow.Busy, "FTP 로그인·파일 쓰기 및 저장 위치 확인 중...");
            new Thread(() =>
            {
                // The check uses the applied fields, which Ready has confirmed still match the
                // inputs, and logs either the error or the success text.
                string error = FtpConnectionTest.Check(_host, _port, _path, _user, _pass, _root);
                _shell.Logger.Write("FTP 연결 테스트: " + (error ?? "PC FTP 로그인·저장 위치 확인 정상"));
                _shell.UI(() =>
                {
                    stepTest.Set(error == null ? StepRow.Ok : StepRow.Fail,
                        error ?? "이 PC의 FTP 로그인·파일 쓰기·저장 위치 정상.\r\n실제 스캔 파일을 받았다면 추가 확인은 필요 없어요.");
                    SetBusy(false);
                });
            }) { IsBackground = true }.Start();
        }
    }
}
