/*
 * Drives the three-step SMB scan setup: creating the shared scan folder, registering this PC in a
 * copier's address book, and testing the connection. ReadInputs and ConfirmUser validate the
 * screen values on the UI thread. The work then runs on a background thread that posts every
 * control update back through _shell.UI, with SetBusy locking the form before the thread starts
 * and releasing it at each exit. A successful Setup stores the applied path, share, account and
 * password in fields that Changed compares with the screen. That comparison lets Register rebuild
 * the folder first when values were edited, and lets RunTest refuse to test stale settings.
 * _testCopier carries the copier chosen during registration over to the test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PrinterSetup
{
    // 스캔 탭 1개. 스캔 폴더 만들기 / 복합기 주소록 등록 / 연결 테스트를 단계별로 보여 준다.
    internal class SmbScanPanel : ScanPanelBase
    {
        /// <summary>
        /// Status values passed to StepRow.Set for the three step rows. NONE is the idle or waiting
        /// state, RUN marks work in progress, and OK, WARN and INFO report the outcome.
        /// </summary>
        private const int STEP_NONE = 0, STEP_RUN = 1, STEP_OK = 2, STEP_WARN = 3, STEP_INFO = 4;

        private TextBox txtPath, txtShare, txtUser, txtPass;
        private CheckBox chkShortcut, chkLegacy;
        private Button btnRun, btnAbbr, btnTest;
        private bool _busy;
        private StepRow stepFolder, stepAbbr, stepTest;
        /// <summary>
        /// The first four fields hold the values applied by the last successful Setup, and a null
        /// _share means nothing has been applied yet, which Changed and SetBusy rely on.
        /// _testCopier starts empty and is filled by Register or by the first test pick, so RunTest
        /// asks for a copier only once.
        /// </summary>
        private string _share, _user, _pass, _pathIn, _testCopier = "";

        public SmbScanPanel(MainForm shell) : base(shell)
        {
            // The left card holds the inputs and the folder button, and the right card holds the
            // step rows and the register and test buttons. All positions are fixed pixel
            // coordinates.
            Panel left = Theme.CardPanel(20, 4, 440, 466);
            Controls.Add(left);
            Panel right = Theme.CardPanel(476, 4, 504, 466);
            Controls.Add(right);

            left.Controls.Add(L("SMB 스캔 · 복합기 → 이 PC 공유 폴더", 20, 18, Theme.F(13f, FontStyle.Bold), Theme.Text));
            left.Controls.Add(L("스캔 전용 계정과 공유 폴더를 만들고\r\n방화벽까지 한 번에 설정합니다.", 20, 50, Theme.F(9.5f), Theme.Muted));

            txtPath = Row(left, "저장 폴더", 104, @"C:\Scan");
            txtPath.Width = 230;
            Button browse = Theme.Secondary("찾기", 362, 99, 60, 28);
            // The dialog opens at the current path and writes back only on OK; writing the text
            // fires TextChanged, so OnInputChanged runs as for typing.
            browse.Click += delegate
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.SelectedPath = txtPath.Text;
                    if (dlg.ShowDialog(this) == DialogResult.OK) txtPath.Text = dlg.SelectedPath;
                }
            };
            left.Controls.Add(browse);
            txtShare = Row(left, "공유 이름", 144, "scan");
            txtUser = Row(left, "스캔 계정", 184, "scan");
            txtPass = Row(left, "비밀번호", 224, "");
            txtPass.UseSystemPasswordChar = true;
            // The account field is fixed at its default, but ReadInputs still validates it and
            // rejects it if it matches the logged-in Windows user.
            txtUser.ReadOnly = true;  // 계정은 scan 고정

            // Every edit of the four fields goes through OnInputChanged, which only reacts once
            // settings have been applied.
            foreach (TextBox t in new TextBox[] { txtPath, txtShare, txtUser, txtPass }) t.TextChanged += delegate { OnInputChanged(); };

            chkShortcut = Check(left, "바탕화면에 스캔폴더 바로가기", 268);
            // The Check helper creates boxes already checked, so only the legacy option is
            // switched off here and the shortcut option stays on.
            chkLegacy = Check(left, "구형 복합기 수신 호환 (SMB 서명 요구 해제·재시작 필요)", 294);
            chkLegacy.Checked = false;

            btnRun = Theme.Primary("스캔 폴더 만들기", 20, 404, 400, 46);
            btnRun.Font = Theme.F(12f, FontStyle.Bold);
            btnRun.Click += delegate { Run(); };
            left.Controls.Add(btnRun);

            right.Controls.Add(L("진행 상태", 20, 18, Theme.F(13f, FontStyle.Bold), Theme.Text));
            stepFolder = new StepRow("1", "스캔 폴더 만들기", 20, 58);
            stepAbbr = new StepRow("2", "복합기 주소록 등록", 20, 150);
            stepTest = new StepRow("3", "연결 테스트", 20, 242);
            stepTest.DetailHeight = 120;
            foreach (StepRow s in new StepRow[] { stepFolder, stepAbbr, stepTest }) s.AddTo(right);
            stepFolder.Set(STEP_NONE, "왼쪽에서 [스캔 폴더 만들기]를 눌러 주세요.", null);
            stepAbbr.Set(STEP_NONE, "폴더를 만든 뒤 진행할 수 있어요.", null);
            stepTest.Set(STEP_NONE, "주소록 등록 후 복합기 연결까지 확인해요.", null);

            btnAbbr = Theme.Secondary("복합기 주소록에 등록", 20, 404, 226, 46);
            btnAbbr.Font = Theme.F(10.5f, FontStyle.Bold);
            // Registration is available from the start because PrepareAuto can run the folder
            // setup itself; testing stays off until a share has been applied, and SetBusy
            // re-enables it from _share.
            btnAbbr.Enabled = true;
            btnAbbr.Click += delegate { Register(); };
            right.Controls.Add(btnAbbr);
            btnTest = Theme.Secondary("연결 테스트", 258, 404, 226, 46);
            btnTest.Font = Theme.F(10.5f, FontStyle.Bold);
            btnTest.Enabled = false;
            btnTest.Click += delegate { RunTest(); };
            right.Controls.Add(btnTest);
        }

        /// <summary>
        /// Adds a checkbox at a fixed x offset of 126 to the given parent, checked by default, and
        /// returns it so the caller can read its state later.
        /// </summary>
        private CheckBox Check(Control parent, string text, int y)
        {
            CheckBox c = new CheckBox();
            c.Text = text; c.Checked = true; c.AutoSize = true; c.BackColor = Theme.Card;
            c.Location = new Point(126, y);
            parent.Controls.Add(c);
            return c;
        }

        // ---- 도우미 ----
        private static string RegName(string copier, string share)
        {
            // Falls back to the default entry name when no name is recorded for this copier and
            // share, because RegisteredName is treated as returning an empty string in that case.
            string n = CopierAbbr.RegisteredName(copier, share);
            return n.Length > 0 ? n : CopierAbbr.DefaultName();
        }

        // 응답이 커도 큰 문장을 그대로 보여 주지 않는다.
        private static string Brief(string msg)
        {
            // Normalises CRLF to LF and keeps the first three non-empty trimmed lines, joined with
            // CRLF; a null message gives an empty string. For example, "A\r\n  \r\nB\nC\nD"
            // becomes "A", "B" and "C" on three lines.
            string[] lines = (msg ?? "").Replace("\r\n", "\n").Split('\n');
            List<string> keep = new List<string>();
            foreach (string one in lines)
            {
                string s = one.Trim();
                if (s.Length == 0) continue;
                keep.Add(s);
                if (keep.Count == 3) break;
            }
            return string.Join("\r\n", keep.ToArray());
        }

        /// <summary>
        /// Called with true on the UI thread before each worker starts, and with false through
        /// _shell.UI on every path where a worker finishes, so the form is never left locked after
        /// a handled failure.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            SetWorking(busy);
            TextBox[] all = new TextBox[] { txtPath, txtShare, txtUser, txtPass };
            foreach (TextBox one in all) one.Enabled = !busy;
            btnRun.Enabled = !busy;
            btnAbbr.Enabled = !busy;
            // 스캔 폴더를 만들기 전엔 연결 테스트를 막는다.
            btnTest.Enabled = !busy && _share != null;
        }

        // 화면 값이 [스캔 폴더 만들기]에서 적용된 값과 다른지.
        private bool Changed()
        {
            // Before the first apply everything counts as changed. The path is compared after
            // trimming and stripping trailing backslashes, the same way ReadInputs reads it, and
            // the password is compared untrimmed because spaces in it are significant.
            if (_share == null) return true;
            if (txtPath.Text.Trim().TrimEnd('\\') != _pathIn ||
                txtShare.Text.Trim() != _share ||
                txtUser.Text.Trim() != _user ||
                txtPass.Text != _pass) return true;
            return false;
        }

        // 적용된 설정에서 손댄 즉시 단계 상태로 표시.
        private void OnInputChanged()
        {
            // Does nothing until a share has been applied, or when edits bring the values back to
            // the applied ones. Only the folder and test rows are reset; the address book row
            // keeps its last state.
            if (_share == null || !Changed()) return;
            const string dirty = "입력값이 바뀌었어요.\r\n[스캔 폴더 만들기]로 경로·비밀번호를 적용해 주세요.";
            stepFolder.Set(STEP_NONE, dirty, null);
            stepTest.Set(STEP_NONE, "설정값이 바뀌었어요. 적용 후 다시 스캔 수신을 확인해 주세요.", null);
        }

        // 화면 값을 검사한다. OK면 true, path/share/user/pass를 채운다.
        private bool ReadInputs(out string path, out string share, out string user, out string pass)
        {
            // The default form asks before moving an existing share to a different folder; RunTest
            // uses the other overload with false so testing never prompts.
            return ReadInputs(out path, out share, out user, out pass, true);
        }
        private bool ReadInputs(out string path, out string share, out string user, out string pass, bool promptShareChange)
        {
            // Trailing backslashes are removed from the path, but the password is taken exactly as
            // typed.
            path = txtPath.Text.Trim().TrimEnd('\\');
            share = txtShare.Text.Trim();
            user = txtUser.Text.Trim();
            pass = txtPass.Text;
            try
            {
                // LocalPath can throw, and the catch below shows its message and rejects the
                // input. SharePath gives the folder an existing share with this name points to,
                // and the move prompt appears only when that folder differs from the entered one
                // according to SamePath.
                path = LocalScanSettings.LocalPath(path);
                string oldPath = Native.SharePath(share);
                if (promptShareChange && oldPath != null && !LocalScanSettings.SamePath(path, oldPath))
                {
                    DialogResult answer = MessageBox.Show(this,
                        "'" + share + "' 공유를 입력한 폴더로 변경합니다.\r\n\r\n" +
                        "이전 공유 경로: " + oldPath + "\r\n" +
                        "새 공유 경로: " + path + "\r\n\r\n" +
                        "기존 파일은 이전 폴더에 그대로 남습니다.\r\n" +
                        "변경 후 '" + share + "'으로 보내는 스캔은 새 폴더로 들어갑니다.\r\n" +
                        "입력한 경로로 변경할까요?",
                        "입력한 폴더로 공유 변경",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    // Answering No rejects the input without any further message, and the share is
                    // left as it was.
                    if (answer != DialogResult.Yes) return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "스캔 저장 위치");
                return false;
            }
            // The path needs at least three characters and the password at least four, so a
            // three-character password such as "abc" is rejected.
            if (path.Length < 3 || pass.Length < 4)
            {
                MessageBox.Show(this, "저장 폴더를 확인하고, 비밀번호는 4자 이상으로 해 주세요.", "안내");
                return false;
            }
            // The share name must be 1 to 40 characters from letters, digits, underscore, dot,
            // dollar and hyphen, so "scan 1" fails because of the space.
            if (!ValidUser(user) || !Regex.IsMatch(share, @"^[A-Za-z0-9_.$-]{1,40}$"))
            {
                MessageBox.Show(this, "계정과 공유 이름은 영문/숫자로 입력해 주세요. (띄어쓰기 없이)", "안내");
                return false;
            }
            // The comparison ignores case, so "Scan" is rejected when the Windows user is "scan".
            if (user.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "지금 로그인한 계정과 다른 이름을 써 주세요. (예: scan)", "안내");
                return false;
            }
            return true;
        }

        // 계정이 이미 있는데 비밀번호가 다르면 복합기 스캔이 로그인에서 막히기 때문에,
        // 조용히 그대로 두지 않고 새 비밀번호로 맞춘다(사용자 확인).
        private bool ConfirmUser(string user, string pass)
        {
            // If CheckUser throws, the state stays UserNone and setup goes ahead. Only
            // UserMismatch leads to the prompt, and declining it leaves a warning on the folder
            // row and returns false.
            int state = ScanCommon.UserNone;
            try { state = ScanCommon.CheckUser(user, pass); }
            catch { }
            if (state != ScanCommon.UserMismatch) return true;   // 없거나 / 맞으면 진행

            if (MessageBox.Show(this,
                "이 PC에 이미 '" + user + "' 계정이 있는데 비밀번호가 입력한 것(" + pass + ")과 달라요.\r\n" +
                "그대로 두면 복합기 스캔이 로그인 실패로 막혀요.\r\n\r\n" +
                "'" + user + "' 계정 비밀번호를 " + pass + " 로 바꿀까요?\r\n" +
                "(다른 복합기에 예전 비밀번호로 등록돼 있다면 그 복합기도 다시 등록해야 해요)",
                "스캔 계정 비밀번호",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                stepFolder.Set(STEP_WARN, "'" + user + "' 계정의 기존 비밀번호를 입력하거나, 비밀번호 변경에 동의해 주세요.", null);
                return false;
            }
            try
            {
                // The reset is logged only on success; a failure is shown on the folder row and
                // stops the caller.
                ScanCommon.ResetPassword(user, pass);
                _shell.Logger.Write("스캔 계정 비밀번호 변경: " + user);
                return true;
            }
            catch (Exception ex)
            {
                stepFolder.Set(STEP_WARN, "스캔 계정 비밀번호를 바꾸지 못했어요: " + ex.Message, null);
                return false;
            }
        }

        // 스캔폴더를 만든다. 성공하면 값을 기억한다.
        private bool Setup(string path, string share, string user, string pass, bool shortcut, bool legacy)
        {
            // Runs on a worker thread from Run or from Register, so every control access goes
            // through _shell.UI.
            _shell.UI(delegate { stepFolder.Set(STEP_RUN, "설정 중입니다...", null); });
            ScanShareResult r = null;
            string err = null;
            try
            {
                // Any exception from ScanShare.Run is captured in err and logged, and r stays
                // null, which the steps below treat as failure.
                r = ScanShare.Run(path, share, user, pass, shortcut, legacy, _shell.Logger.Write);
                _shell.Logger.Write("스캔폴더 설정 완료 (" + r.Path
                    + ", 공유 " + share + ", 계정 " + user + ")");
                foreach (string n in r.Notes) _shell.Logger.Write("  참고: " + n);
            }
            catch (Exception ex)
            {
                err = ex.Message;
                _shell.Logger.Write("스캔폴더 설정 실패: " + ex.Message);
            }
            // The earlier-registration lookup runs only after success and stays on the worker
            // thread, before switching to the UI thread.
            List<string> copiers = r != null ? CopierAbbr.RegisteredCopiers(share) : new List<string>();
            _shell.UI(delegate
            {
                if (r != null)
                {
                    // The applied fields are updated before txtPath.Text is written, so the
                    // TextChanged this causes sees no difference in Changed and does not mark the
                    // step dirty.
                    _pathIn = r.Path; _share = share; _user = user; _pass = pass;
                    txtPath.Text = r.Path;
                    stepFolder.Set(STEP_OK, "현재 PC : " + Environment.MachineName
                        + "\r\n저장 폴더 : " + r.Path, null);
                    // An earlier registration record sets the INFO state and says the copier's
                    // current address book was not checked.
                    if (copiers.Count > 0)
                        stepAbbr.Set(STEP_INFO, "이전 등록 기록 있음\r\n현재 복합기 주소록은 아직 확인하지 않았어요.", null);
                    else
                        stepAbbr.Set(STEP_NONE, "[복합기 주소록에 등록]을 눌러 주세요.", null);
                    stepTest.Set(STEP_NONE, "[연결 테스트]로 스캔이 되는지 확인할 수 있어요.", null);
                    if (r.Notes.Count > 0) MessageBox.Show(this, string.Join("\r\n", r.Notes.ToArray()), "스캔 폴더 안내");
                }
                else
                    stepFolder.Set(STEP_WARN, Brief(err) + "\r\n계속 안 되면 고객센터 " + Settings.Phone, null);
            });
            // Register uses this result to stop before touching the address book when the folder
            // could not be created.
            return r != null;
        }

        /// <summary>
        /// Validation and dialogs run on the UI thread, and the checkbox states are read before the
        /// thread starts so the worker never reads controls.
        /// </summary>
        private void Run()
        {
            string path, share, user, pass;
            if (!ReadInputs(out path, out share, out user, out pass)) return;
            if (!ConfirmUser(user, pass)) return;
            bool shortcut = chkShortcut.Checked, legacy = chkLegacy.Checked;
            SetBusy(true);
            new Thread(delegate()
            {
                Setup(path, share, user, pass, shortcut, legacy);
                _shell.UI(delegate { SetBusy(false); });
            }) { IsBackground = true }.Start();
        }

        // 등록에 필요한 값 확보: 바꾼 게 없으면 그대로, 있으면 확인을 받아 [스캔 폴더 만들기]와 같은
        // 과정으로 스캔폴더부터 만든다. need=이번에 폴더 설정이 필요한지.
        private bool PrepareAuto(out bool need, out string path, out string share, out string user, out string pass)
        {
            // If nothing changed, the applied values are reused with no dialogs and need is false.
            // Otherwise the same checks as Run apply, and need is true so the worker runs Setup
            // before registering.
            need = Changed();
            if (!need) { path = _pathIn; share = _share; user = _user; pass = _pass; return true; }
            if (!ReadInputs(out path, out share, out user, out pass)) return false;
            if (!ConfirmUser(user, pass)) return false;
            return true;
        }

        // 선택한 복합기 주소록에 이 PC의 스캔 폴더를 등록한다.
        private void Register()
        {
            bool need;
            string path, share, user, pass;
            if (!PrepareAuto(out need, out path, out share, out user, out pass)) return;
            // The pick dialog is prefilled with the first copier already on record for this share,
            // if any, and with the name recorded for an empty copier.
            List<string> copiers = CopierAbbr.RegisteredCopiers(share);
            string copier, name, pickedModel, host, english;
            bool auto, favorite;
            using (CopierPickDialog d = new CopierPickDialog(share, false,
                copiers.Count > 0 ? copiers[0] : "", CopierAbbr.RegisteredName("", share), user, pass))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                copier = d.CopierIp; name = d.EntryName; auto = d.IsAuto; pickedModel = d.Model;
                host = d.SelectedHost; english = d.EnglishName; favorite = d.Favorite;
            }

            string canonAdminUser = "Administrator";
            string canonAdminPassword = null;
            // The compatibility check runs only for automatic registration of models flagged by
            // IsCompatibility. It needs an admin account, "Administrator" by default, and
            // cancelling that dialog aborts the whole registration.
            bool canonCompatibility = auto && CanonAddressBook.IsCompatibility(pickedModel);
            if (canonCompatibility)
            {
                using (CanonAdminDialog d = new CanonAdminDialog(pickedModel))
                {
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    canonAdminUser = d.Account;
                    canonAdminPassword = d.Password;
                }
            }

            // The final confirmation shows the UNC destination \\host\share. For models supported
            // by CanonAddressBook it also says that a single existing SMB entry with the same name
            // will be updated.
            if (MessageBox.Show(this,
                "현재 실행 PC: " + Environment.MachineName + "\r\n" +
                "복합기: " + copier + "\r\n" +
                "주소록 이름: " + name + "\r\n\r\n" +
                "선택한 받을 PC: " + host + "\r\n" +
                "스캔 목적지: \\\\" + host + "\\" + share + "\r\n" +
                "저장 폴더: " + path +
                (CanonAddressBook.IsSupported(pickedModel) ? "\r\n같은 이름의 SMB 수신인이 하나 있으면 위 설정으로 수정합니다." : "") +
                "\r\n\r\n이 값으로 폴더 설정과 주소록 등록을 진행할까요?",
                "스캔 받을 PC 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // 이 PC를 이미 등록한 기록이 있으면 진행할지 한 번 더 묻는다.
            if (!need && CopierAbbr.AlreadyRegistered(copier, host, share) &&
                MessageBox.Show(this, "이 PC는 이 복합기에 등록한 기록이 있어요.\r\n"
                    + "등록을 진행할까요? 캐논은 같은 이름의 SMB 항목이 하나 있으면 설정을 수정해요.",
                    "복합기 주소록", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // The copier is remembered for RunTest before the worker starts, so a later test does
            // not ask again even if this registration fails.
            _testCopier = copier;
            bool shortcut = chkShortcut.Checked, legacy = chkLegacy.Checked;
            SetBusy(true);
            stepAbbr.Set(STEP_RUN, need ? "스캔 폴더를 먼저 설정하는 중..." : copier + " 복합기에 등록 중...", null);
            new Thread(delegate()
            {
                // The compatibility step runs before Setup, so a model mismatch or a Prepare
                // failure leaves both the share and the address book untouched. The client is kept
                // so registration can reuse the same session.
                CanonAddressBook.Client canonClient = null;
                if (canonCompatibility)
                {
                    try
                    {
                        canonClient = CanonAddressBook.Connect(copier, canonAdminPassword, canonAdminUser);
                        // 같은 계열이어도 모델마다 SMB 필드 구성이 다를 수 있으므로 선택한 기종을 다시 확인한다.
                        if (CanonAddressBook.ModelCode(canonClient.ModelName) != CanonAddressBook.ModelCode(pickedModel))
                            throw new InvalidOperationException("선택한 기종과 웹 화면의 기종이 달라 등록하지 않았어요.");
                        // Prepare gets the entry name, host, share and account that the
                        // registration below will use.
                        _shell.UI(delegate { stepAbbr.Set(STEP_RUN, "캐논 SMB 주소록 호환 양식 확인 중...", null); });
                        CanonSmbCompatibility.Prepare(canonClient, name, host, share, user);
                    }
                    catch (Exception ex)
                    {
                        string message = ex.Message;
                        // Any copy of the admin password in the exception text is masked before it
                        // is shown; the finally block then clears the password field.
                        if (!string.IsNullOrEmpty(canonAdminPassword))
                            message = message.Replace(canonAdminPassword, "[관리자 암호 숨김]");
                        _shell.UI(delegate
                        {
                            stepAbbr.Set(STEP_WARN, "호환 확인 실패: " + message
                                + "\r\n공유폴더 설정과 주소록 저장은 진행하지 않았어요.", null);
                            SetBusy(false);
                        });
                        return;
                    }
                    finally { canonAdminPassword = null; }
                }
                // When PrepareAuto found changed inputs, the folder is set up here first. A
                // failure posts a warning, frees the form and skips registration.
                if (need && !Setup(path, share, user, pass, shortcut, legacy))
                {
                    _shell.UI(delegate
                    {
                        stepAbbr.Set(STEP_WARN, "스캔 폴더 설정이 실패해서 등록하지 않았어요.", null);
                        SetBusy(false);
                    });
                    return;
                }
                // The manual dialog is created inside _shell.UI so it runs on the UI thread. Only
                // an OK result records the copier with the "manual" tag.
                if (!auto)
                {
                    // 자동 등록을 지원하지 않는 기종은 설정값을 보여 주고 직접 넣게 한 뒤, 기록만 남긴다.
                    _shell.UI(delegate
                    {
                        bool done;
                        using (ManualAbbrDialog d = new ManualAbbrDialog(copier, pickedModel, name, host, share, user, pass))
                            done = (d.ShowDialog(this) == DialogResult.OK);
                        if (done)
                        {
                            CopierAbbr.Remember(copier, host, share, name, "manual");
                            _shell.Logger.Write("복합기 주소록 직접 등록 표시 (" + pickedModel + " "
                                + copier + ", 이름 " + name + ", \\\\" + host + "\\" + share + ")");
                            stepAbbr.Set(STEP_OK, (pickedModel.Length > 0 ? pickedModel + " " : "") + "(" + copier
                                + ") 주소록에 [" + name + "] 직접 등록 완료",
                                null);
                            stepTest.Set(STEP_NONE, "[연결 테스트]로 PC 쪽을 확인하고, 복합기에서 실제로 스캔해 보세요.", null);
                        }
                        else
                            stepAbbr.Set(STEP_NONE, "직접 등록을 마치지 않았어요. 다시 [복합기 주소록에 등록]을 눌러 주세요.", null);
                        SetBusy(false);
                    });
                    return;
                }
                _shell.UI(delegate { stepAbbr.Set(STEP_RUN, copier + " 복합기에 등록 중...", null); });
                string model = null, err = null;
                try
                {
                    // The attempts go in order. The KyoceraAddressBook registration runs first for
                    // models it supports. If the model is unknown, a CanonAddressBook connection
                    // with no password follows, and a NotSupportedException from it falls through.
                    // Otherwise the canon family either reuses the compatibility client or
                    // registers by address, and everything else goes to the generic CopierAbbr
                    // path with the favorite flag. For example, an empty model whose probe throws
                    // NotSupportedException leaves model null and canonFamily false, so
                    // CopierAbbr.RegisterSmb is used.
                    bool canonFamily = CanonAddressBook.IsSupported(pickedModel);
                    bool kyocera = KyoceraAddressBook.IsSupported(pickedModel);
                    if (kyocera)
                        model = KyoceraAddressBook.RegisterSmb(copier, name, english, host, share, user, pass,
                            _shell.Logger.Write, pickedModel.IndexOf("MA3500cifx", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (pickedModel.Length == 0 && model == null)
                    {
                        // 기종을 모르면 캐논 방식으로 먼저 시도하고, 지원하지 않으면 일반 방식으로 넘어간다.
                        try
                        {
                            // Exceptions from the probe other than NotSupportedException are not
                            // caught here and end up in the outer catch as a registration error.
                            CanonAddressBook.Client probe = CanonAddressBook.Connect(copier, null, "Administrator");
                            model = CanonAddressBook.Register(probe, name, host, share, user, pass,
                                _shell.Logger.Write, false);
                            canonFamily = true;
                        }
                        catch (NotSupportedException) { }
                    }
                    if (model == null)
                        model = canonFamily ? canonClient != null
                                ? CanonAddressBook.Register(canonClient, name, host, share, user, pass, _shell.Logger.Write, false)
                                : CanonAddressBook.RegisterSmb(copier, name, host, share, user, pass, _shell.Logger.Write, null)
                            : CopierAbbr.RegisterSmb(copier, name, host, share, user, pass, _shell.Logger.Write, favorite);
                    // The record tags how the entry was made: "kyocera", "canon" or "auto".
                    CopierAbbr.Remember(copier, host, share, name, kyocera ? "kyocera" : canonFamily ? "canon" : "auto");
                    _shell.Logger.Write("복합기 주소록 등록 (" + model + " " + copier + ", 이름 " + name
                        + ", \\\\" + host + "\\" + share + ", 계정 " + user + ")");
                }
                catch (Exception ex) { err = ex.Message; _shell.Logger.Write("복합기 주소록 등록 실패: " + ex.Message); }
                _shell.UI(delegate
                {
                    // A success message includes the UNC path and account and resets the test row,
                    // asking for a new test.
                    if (err == null)
                    {
                        stepAbbr.Set(STEP_OK, model + " (" + copier + ") 주소록에 [" + name + "] 등록 완료"
                            + "\r\n(\\\\" + host + "\\" + share + ", 계정 " + user + ")", null);
                        stepTest.Set(STEP_NONE, "[연결 테스트]를 눌러 확인해 주세요.", null);
                    }
                    else if (err.IndexOf("지원하지 않아요", StringComparison.Ordinal) >= 0)
                    {
                        bool done;
                        using (ManualAbbrDialog d = new ManualAbbrDialog(copier, pickedModel, name, host, share, user, pass))
                            done = (d.ShowDialog(this) == DialogResult.OK);
                        if (done)
                        {
                            CopierAbbr.Remember(copier, host, share, name, "manual");
                            stepAbbr.Set(STEP_OK, "(" + copier + ") 주소록에 [" + name + "] 직접 등록 완료", null);
                            stepTest.Set(STEP_NONE, "[연결 테스트]로 PC 쪽을 확인하고, 복합기에서 실제로 스캔해 보세요.", null);
                        }
                        else
                            stepAbbr.Set(STEP_NONE, "직접 등록을 마치지 않았어요. 다시 [복합기 주소록에 등록]을 눌러 주세요.", null);
                    }
                    else
                        stepAbbr.Set(STEP_WARN, Brief(err), null);
                    // Every outcome frees the form, including the manual fallback and the error
                    // branches.
                    SetBusy(false);
                });
            }) { IsBackground = true }.Start();
        }

        // 연결 확인: 이 PC 공유폴더와 복합기 → PC 연결을 점검한다.
        // 입력값이 바뀌었으면 '정상'이라는 오해를 막으려고 먼저 [스캔 폴더 만들기]를 요구한다.
        private void RunTest()
        {
            string path, share, user, pass;
            // Inputs are validated without the share-move prompt. Changed then makes the test use
            // only values that Setup has applied, not unsaved edits.
            if (!ReadInputs(out path, out share, out user, out pass, false)) return;
            if (Changed())
            {
                stepTest.Set(STEP_WARN, "입력값이 아직 적용되지 않았어요. [스캔 폴더 만들기]를 먼저 눌러 주세요.", null);
                return;
            }
            // A copier is asked for only when none is remembered, using the dialog in test mode.
            // Cancelling aborts, and an empty address means only this PC's share is checked.
            string copier = _testCopier;
            if (copier.Length == 0)
            {
                List<string> copiers = CopierAbbr.RegisteredCopiers(share);
                using (CopierPickDialog d = new CopierPickDialog(share, true,
                    copiers.Count > 0 ? copiers[0] : "", "", user, pass))
                {
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    copier = d.CopierIp;
                }
                _testCopier = copier;
            }
            List<string> testCopiers = new List<string>();
            if (copier.Length > 0) testCopiers.Add(copier);
            SetBusy(true);
            stepTest.Set(STEP_RUN, (copier.Length > 0 ? copier + " 복합기와 이 PC를 점검하는 중..." : "이 PC 공유폴더를 점검하는 중..."), null);
            new Thread(delegate()
            {
                // The PC address is the one CopierAbbr.PcIpFor reports toward the copier, or
                // FirstIp when there is no copier to test.
                string pcIp = testCopiers.Count > 0 ? CopierAbbr.PcIpFor(testCopiers[0]) : FirstIp();
                List<string> fails = new List<string>();
                int manualCount = 0;
                // PcCheck returns null when the PC side passes, and otherwise a message that is
                // added to the failures.
                string own = ScanTest.PcCheck(pcIp, share, user, pass, path, _shell.Logger.Write);
                if (own != null) fails.Add("PC(" + pcIp + ") : " + own);
                foreach (string one in testCopiers)
                {
                    string currentPc = CopierAbbr.PcIpFor(one);
                    string storedHost = CopierAbbr.RegisteredHost(one, share);
                    // A stored host that is neither the current PC address nor the machine name
                    // means the address book still points at an old address, which is reported as
                    // a failure asking for a new registration.
                    if (storedHost.Length > 0 && storedHost != currentPc &&
                        !storedHost.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    {
                        fails.Add("복합기(" + one + ") 주소록에는 예전 PC IP(" + storedHost + ")가 등록돼 있어요. 지금 IP는 "
                            + currentPc + " 이에요. [복합기 주소록에 등록]을 다시 해 주세요.");
                    }
                    // Copiers that can only be checked by a real scan are counted as manual, not
                    // as failures.
                    if (CopierAbbr.NeedsActualScan(one, share))
                    {
                        manualCount++;
                        _shell.Logger.Write("  복합기(" + one + "): 주소록·원격 스캔 연결 자동 확인 미지원. 실제 스캔 확인 필요.");
                    }
                    else
                    {
                        string factoryAccount;
                        // SmbCheck returns null on success. The marker string means the stored
                        // address book entry is checked instead, and that check gives a failure or
                        // a manual count. Any other text is shortened by Brief and flattened onto
                        // one line.
                        string check = CopierAbbr.SmbCheck(one, currentPc, user, pass, _shell.Logger.Write, out factoryAccount);
                        if (check == "MELTATRA_ACTUAL_SCAN_REQUIRED")
                        {
                            string hostForCopier = storedHost.Length > 0 ? storedHost : currentPc;
                            string storedCheck = CopierAbbr.CheckStoredSmb(one, hostForCopier, share, user, _shell.Logger.Write);
                            if (storedCheck != null) fails.Add("복합기(" + one + ") : " + storedCheck);
                            else manualCount++;
                        }
                        else if (check != null)
                            fails.Add("복합기(" + one + ") → PC(" + currentPc + ") : " + Brief(check).Replace("\r\n", " "));
                    }
                }
                // The log summary joins failures with " / ". With no failures it reports a partial
                // pass when manual checks remain, and a full pass otherwise.
                _shell.Logger.Write("스캔 연결 테스트 (PC " + pcIp + "): "
                    + (fails.Count > 0 ? string.Join(" / ", fails.ToArray()) : manualCount > 0 ? "PC 점검 정상, 복합기 확인 미완료" : "정상"));
                // Any failure sets WARN with one line per failure. Otherwise OK is shown, worded
                // for a copier test with or without manual checks, or for a PC-only test.
                _shell.UI(delegate
                {
                    // 자동 판정값은 '정상/문제'만 말한다. SMB 연결 성공과 스캔 파일 수신은 다른 사실이다.
                    if (fails.Count > 0)
                        stepTest.Set(STEP_WARN, string.Join("\r\n", fails.ToArray()), null);
                    else if (testCopiers.Count > 0)
                        stepTest.Set(STEP_OK, (manualCount > 0 ? "PC 공유폴더 점검 정상. 실제 수신은 스캔 파일로 확인해 주세요."
                            : "복합기 연결 및 PC 공유폴더 점검 정상.")
                            + "\r\n스캔 파일을 정상 수신했다면 추가 확인은 필요 없어요.", null);
                    else
                        stepTest.Set(STEP_OK, "이 PC(" + pcIp + ") 스캔 폴더 정상.\r\n복합기 주소록에 등록하면 복합기 연결도 확인해요.", null);
                    // The form is freed only after the result is shown, from inside the same UI
                    // callback.
                    SetBusy(false);
                });
            }) { IsBackground = true }.Start();
        }
    }
}
