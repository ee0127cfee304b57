/*
 * Lets a user find office printers by scanning an address range or typing one IP, adjust each
 * device's printer name, driver and print presets, and install the checked devices. Scan and
 * AddByIp run on a worker thread through Background and hand results back through _shell.UI to
 * AddDevice. AddDevice wraps each device in a DeviceSetup tied to one ListView row. Detail-pane
 * edits write straight into the selected setup (_cur), and _loading keeps change handlers quiet
 * while code fills controls. StartInstall validates everything on the UI thread, builds the jobs
 * once, then installs them one by one in the background while Busy locks most input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace PrinterSetup {
    class InstallView : UserControl {
        readonly MainForm _shell;
        /// <summary>
        /// Holds one setup per distinct IP string, in the order added, and each setup is linked to
        /// its ListView row through Item and Tag. No code here removes entries.
        /// </summary>
        readonly List<DeviceSetup> _items = new List<DeviceSetup>();
        TextBox txtRange; Button btnScan, btnAdd, btnInstall, btnManual;
        Label lblStatus, lblEmpty; ListView lv; ComboBox cboDefault; CheckBox chkTest; ProgressBar progress;
        Panel detail, detailBody; Label dModel, dIp, dDriver, detailEmpty;
        TextBox dName; Button dChange;
        CheckBox cMono, cColor, cSimplex, cDuplex; Label dSummary; ComboBox dDir;
        /// <summary>
        /// _cur is the setup shown in the detail pane, or null when no row is selected. _loading is
        /// true while code itself sets control values, so the handlers can ignore those changes.
        /// Without it, filling the name box would mark the name as user-edited.
        /// </summary>
        DeviceSetup _cur; bool _loading;
        /// <summary>
        /// Set only by SetBusy; it is true from the start of Background until the worker's finally
        /// block marshals it back to false.
        /// </summary>
        public bool Busy;

        public string SearchRange { get { return txtRange.Text.Trim(); } }

        public InstallView(MainForm shell) {
            _shell = shell;
            BackColor = Theme.Bg; Font = Theme.F(9.5f);
            Build();
            // This runs after Build because txtRange only exists once Build has created it.
            txtRange.Text = Snmp.LocalPrefix();
            // Devices added before the catalog arrived have no driver yet, so they are matched
            // again here. RematchAll reads _shell.Catalog without a null check, so the event must
            // fire only after Catalog is set.
            _shell.CatalogLoaded += delegate { RematchAll(); };
        }

        void Build() {
            Controls.Add(Theme.MakeLabel("검색 대역", 20, 20, Font, Theme.Muted));
            txtRange = new TextBox(); txtRange.Location = new Point(88, 16); txtRange.Width = 150;
            Controls.Add(txtRange);

            btnScan = Theme.Primary("복합기 찾기", 248, 11, 130, 34);
            btnScan.Click += delegate { Scan(); };
            Controls.Add(btnScan);

            btnAdd = Theme.Secondary("IP로 추가", 386, 11, 100, 34);
            btnAdd.Click += delegate { AddByIp(); };
            Controls.Add(btnAdd);

            lblStatus = Theme.MakeLabel("", 660, 20, Font, Theme.Muted);
            lblStatus.AutoSize = false; lblStatus.AutoEllipsis = true; lblStatus.Size = new Size(320, 20);
            Controls.Add(lblStatus);

            Panel lvCard = Theme.CardPanel(20, 58, 600, 388);
            Controls.Add(lvCard);
            lv = new ListView();
            lv.View = View.Details; lv.CheckBoxes = true; lv.FullRowSelect = true;
            lv.HideSelection = false; lv.MultiSelect = false; lv.BorderStyle = BorderStyle.None;
            lv.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            lv.Location = new Point(10, 10); lv.Size = new Size(580, 368); lv.Font = Theme.F(9.5f);
            // The image list is 1 pixel wide and 30 pixels tall, which makes each details-view row
            // 30 pixels tall without showing any icon.
            ImageList rowIcons = new ImageList(); rowIcons.ImageSize = new Size(1, 30); lv.SmallImageList = rowIcons;
            lv.Columns.Add("복합기", 185); lv.Columns.Add("IP 주소", 110);
            lv.Columns.Add("드라이버", 170); lv.Columns.Add("상태", 110);
            // The row's Tag carries its DeviceSetup; an empty selection passes null, which hides
            // the detail body.
            lv.SelectedIndexChanged += delegate { ShowDetail(lv.SelectedItems.Count > 0 ? lv.SelectedItems[0].Tag as DeviceSetup : null); };
            // Checking a row the user hasn't selected also selects it, so the detail pane shows
            // what was just added to the install. The check is skipped under _loading so that
            // AddDevice's own check doesn't move the selection.
            lv.ItemChecked += delegate(object sender, ItemCheckedEventArgs e) {
                if (_loading) return;
                if (e.Item.Checked && !e.Item.Selected) { e.Item.Selected = true; e.Item.Focused = true; e.Item.EnsureVisible(); }
                UpdateInstallButton(); RebuildDefault();
            };
            lvCard.Controls.Add(lv);
            lblEmpty = new Label();
            lblEmpty.Text = "[복합기 찾기]를 누르면\r\n사무실 복합기가 여기에 나타나요.";
            lblEmpty.Font = Theme.F(11f); lblEmpty.ForeColor = Theme.Muted; lblEmpty.BackColor = Color.White;
            lblEmpty.TextAlign = ContentAlignment.MiddleCenter;
            lblEmpty.Location = new Point(40, 140); lblEmpty.Size = new Size(500, 80);
            // The hint label sits inside the list view as an overlay and is hidden once the first
            // device is added.
            lv.Controls.Add(lblEmpty);

            detail = Theme.CardPanel(636, 58, 344, 388);
            Controls.Add(detail);
            BuildDetail();

            Controls.Add(Theme.MakeLabel("기본 프린터", 20, 466, Font, Theme.Text));
            cboDefault = new ComboBox(); cboDefault.DropDownStyle = ComboBoxStyle.DropDownList;
            cboDefault.Location = new Point(104, 462); cboDefault.Width = 330;
            cboDefault.Items.Add("지정 안 함"); cboDefault.SelectedIndex = 0;
            Controls.Add(cboDefault);
            chkTest = new CheckBox(); chkTest.Text = "설치 후 테스트 페이지"; chkTest.AutoSize = true; chkTest.Location = new Point(452, 465);
            Controls.Add(chkTest);

            btnInstall = Theme.Primary("설치하기", 760, 454, 220, 44);
            btnInstall.Font = Theme.F(12f, FontStyle.Bold);
            btnInstall.Click += delegate { StartInstall(); };
            Controls.Add(btnInstall);

            btnManual = Theme.Secondary("수동 설치", 636, 454, 116, 44);
            btnManual.Click += delegate { OpenManualInstall(); };
            Controls.Add(btnManual);

            progress = new ProgressBar(); progress.Location = new Point(20, 512); progress.Size = new Size(960, 6);
            progress.Style = ProgressBarStyle.Continuous;
            Controls.Add(progress);
            // With no rows checked yet, this leaves the install button disabled and without a
            // count.
            UpdateInstallButton();
        }

        /// <summary>
        /// The label gets the card background so it blends into the detail panel instead of using
        /// the form background.
        /// </summary>
        Label CardLabel(string text, int x, int y, Font f, Color c) {
            Label l = Theme.MakeLabel(text, x, y, f, c); l.BackColor = Theme.Card; return l;
        }

        void BuildDetail() {
            detailEmpty = new Label();
            detailEmpty.Text = "왼쪽 목록에서\r\n복합기를 선택하세요.";
            detailEmpty.Font = Theme.F(10.5f); detailEmpty.ForeColor = Theme.Muted; detailEmpty.BackColor = Theme.Card;
            detailEmpty.TextAlign = ContentAlignment.MiddleCenter;
            detailEmpty.Location = new Point(20, 150); detailEmpty.Size = new Size(304, 60);
            detail.Controls.Add(detailEmpty);

            // ShowDetail switches between detailBody and detailEmpty, so exactly one of the two is
            // visible.
            detailBody = new Panel();
            detailBody.Location = new Point(2, 2); detailBody.Size = new Size(340, 384);
            detailBody.BackColor = Theme.Card; detailBody.Visible = false;
            detail.Controls.Add(detailBody);

            dModel = CardLabel("", 16, 14, Theme.F(13f, FontStyle.Bold), Theme.Text);
            dModel.AutoSize = false; dModel.AutoEllipsis = true; dModel.Size = new Size(310, 26);
            detailBody.Controls.Add(dModel);
            dIp = CardLabel("", 17, 42, Theme.F(9.5f), Theme.Muted);
            detailBody.Controls.Add(dIp);

            detailBody.Controls.Add(CardLabel("프린터 이름", 16, 72, Theme.F(9f, FontStyle.Bold), Theme.Text));
            dName = new TextBox(); dName.Location = new Point(16, 92); dName.Width = 310;
            // A user edit sets NameEdited, and from then on UpdateAutoName stops replacing the
            // name. UpdateAutoName writes this box under _loading, so its own writes never reach
            // this handler. The default-printer list is rebuilt because it lists names derived
            // from each setup.
            dName.TextChanged += delegate {
                if (_loading || _cur == null) return;
                _cur.Name = dName.Text; _cur.NameEdited = true;
                _cur.Item.Text = dName.Text; RebuildDefault();
            };
            detailBody.Controls.Add(dName);

            detailBody.Controls.Add(CardLabel("드라이버", 16, 128, Theme.F(9f, FontStyle.Bold), Theme.Text));
            dDriver = CardLabel("", 16, 150, Theme.F(9f), Theme.Text);
            dDriver.AutoSize = false; dDriver.AutoEllipsis = true; dDriver.Size = new Size(232, 20);
            detailBody.Controls.Add(dDriver);
            dChange = Theme.Secondary("변경", 256, 144, 70, 28);
            dChange.Click += delegate { PickDriver(); };
            detailBody.Controls.Add(dChange);

            detailBody.Controls.Add(CardLabel("인쇄 프리셋", 16, 184, Theme.F(9f, FontStyle.Bold), Theme.Text));
            detailBody.Controls.Add(CardLabel("색상", 18, 216, Theme.F(9f), Theme.Muted));
            cMono = Theme.Chip("흑백", 70, 208, 126, 34); cColor = Theme.Chip("컬러", 200, 208, 126, 34);
            detailBody.Controls.Add(CardLabel("인쇄면", 18, 258, Theme.F(9f), Theme.Muted));
            cSimplex = Theme.Chip("단면", 70, 250, 126, 34); cDuplex = Theme.Chip("양면", 200, 250, 126, 34);
            // All four chips share one handler, and that handler re-reads every chip. A change to
            // any one chip therefore copies the whole preset into the setup.
            foreach (CheckBox chip in new CheckBox[] { cMono, cColor, cSimplex, cDuplex })
                { chip.CheckedChanged += delegate { OnPresetChanged(chip); }; detailBody.Controls.Add(chip); }

            detailBody.Controls.Add(CardLabel("양면 방향", 18, 298, Theme.F(9f), Theme.Muted));
            dDir = new ComboBox(); dDir.DropDownStyle = ComboBoxStyle.DropDownList;
            dDir.Items.Add("긴 쪽 넘김 (보통)"); dDir.Items.Add("짧은 쪽 넘김 (달력식)"); dDir.SelectedIndex = 0;
            dDir.Location = new Point(70, 294); dDir.Width = 256;
            // Index 1 means short-edge flipping; index 0 keeps long-edge.
            dDir.SelectedIndexChanged += delegate {
                if (_loading || _cur == null) return;
                _cur.ShortEdge = dDir.SelectedIndex == 1;
                UpdateAutoName(); RebuildDefault();
            };
            detailBody.Controls.Add(dDir);

            dSummary = CardLabel("", 16, 330, Theme.F(9f, FontStyle.Bold), Theme.Brand);
            dSummary.AutoSize = false; dSummary.AutoEllipsis = true; dSummary.Size = new Size(310, 20);
            detailBody.Controls.Add(dSummary);
            Label help = CardLabel("선택하지 않으면 드라이버 기본 설정으로 설치돼요.\r\n여러 개를 선택하면 조합별 프린터를 설치해요.", 16, 350, Theme.F(8.5f), Theme.Muted);
            detailBody.Controls.Add(help);
        }

        // 버튼이 라벨 역할: 한 번에 하나만 켜지게 하지는 않음 (요구사항).
        void OnPresetChanged(CheckBox chip) {
            // The chips are independent, so both colours or both sides can be on at once. The
            // direction box is usable only while duplex is chosen and nothing is running. The
            // name, summary and default list are refreshed because all three depend on the preset.
            if (_loading || _cur == null) return;
            _cur.Mono = cMono.Checked; _cur.ColorSel = cColor.Checked;
            _cur.Simplex = cSimplex.Checked; _cur.Duplex = cDuplex.Checked;
            dDir.Enabled = _cur.Duplex && !Busy;
            UpdateAutoName(); dSummary.Text = _cur.Summary(); RebuildDefault();
        }

        // 직접 입력하지 않았으면 조건 변경에 맞춰 이름을 갈아 끼운다.
        void UpdateAutoName() {
            // A name the user typed is never overwritten.
            if (_cur == null || _cur.NameEdited) return;
            _cur.Name = _cur.AutoName();
            // The text box is written under _loading, so the name-change handler doesn't fire and
            // doesn't set NameEdited. Because that handler is skipped, the row text is updated
            // here directly.
            _loading = true; dName.Text = _cur.Name; _loading = false; _cur.Item.Text = _cur.Name;
        }

        /// <summary>
        /// Every field is filled under _loading so that nothing is written back into the setup. The
        /// Enabled state is reapplied from Busy each time, which is why SetBusy calls this method.
        /// </summary>
        void ShowDetail(DeviceSetup s) {
            _cur = s;
            detailBody.Visible = s != null; detailEmpty.Visible = s == null;
            if (s == null) return;
            _loading = true;
            dModel.Text = s.Device.ModelText; dIp.Text = s.Device.Ip;
            dName.Text = s.Name;
            ShowDriver(s);
            cMono.Checked = s.Mono; cColor.Checked = s.ColorSel; cSimplex.Checked = s.Simplex; cDuplex.Checked = s.Duplex;
            dDir.SelectedIndex = s.ShortEdge ? 1 : 0;
            dSummary.Text = s.Summary();
            // 처리 중에는 입력을 막아 설치 내용과 화면이 달라지지 않게 함
            dName.Enabled = dChange.Enabled = !Busy;
            foreach (CheckBox cb in new CheckBox[] { cMono, cColor, cSimplex, cDuplex })
                cb.Enabled = !Busy;
            dDir.Enabled = s.Duplex && !Busy;
            _loading = false;
        }

        void ShowDriver(DeviceSetup s) {
            // A setup without a driver shows a warning in the error colour instead of a name.
            if (s.Driver == null) { dDriver.Text = "⚠ 맞는 드라이버를 골라 주세요"; dDriver.ForeColor = Theme.Bad; }
            else { dDriver.Text = s.Driver.Name; dDriver.ForeColor = Theme.Text; }
        }

        /// <summary>
        /// Subitem indexes follow the column order set in Build: 0 name, 1 IP, 2 driver, 3 status.
        /// </summary>
        void UpdateRow(DeviceSetup s) {
            s.Item.Text = s.Name;
            s.Item.SubItems[2].Text = s.Driver != null ? s.Driver.Name : "⚠ 선택 필요";
            s.Item.SubItems[2].ForeColor = s.Driver != null ? Theme.Text : Theme.Bad;
        }

        void SetStatus(DeviceSetup s, string text, Color color) {
            s.Item.SubItems[3].Text = text; s.Item.SubItems[3].ForeColor = color;
        }

        void Status(string text, Color color) {
            // Status can be called from worker threads, so the label update is marshalled to the
            // UI thread. The log write happens on the calling thread.
            _shell.UI(delegate { lblStatus.Text = text; lblStatus.ForeColor = color; });
            _shell.Logger.Write(text);
        }

        void AddDevice(DeviceInfo dev, bool check) {
            // Duplicates are found by exact IP string. An existing row may be checked but is never
            // unchecked, and its DeviceInfo is not replaced.
            foreach (DeviceSetup d in _items)
                if (d.Device.Ip == dev.Ip) { if (check) d.Item.Checked = true; return; }
            DeviceSetup s = new DeviceSetup();
            s.Device = dev; s.Name = s.AutoName();
            // With no catalog loaded, Driver stays null until RematchAll runs.
            if (_shell.Catalog != null) s.Driver = _shell.Catalog.Match(dev);
            ListViewItem it = new ListViewItem(new string[] { s.Name, dev.Ip, "", "" });
            it.UseItemStyleForSubItems = false;
            it.SubItems[1].ForeColor = Theme.Muted;
            it.Tag = s; s.Item = it;
            _items.Add(s);
            // The row is added and checked under _loading so the ItemChecked handler doesn't
            // select it. The button and default list are refreshed explicitly below instead.
            _loading = true; lv.Items.Add(it); it.Checked = check; _loading = false;
            UpdateRow(s); SetStatus(s, "대기", Theme.Muted);
            lblEmpty.Visible = false;
            // The first device added to an empty selection becomes selected and is shown in the
            // detail pane.
            if (lv.SelectedItems.Count == 0) it.Selected = true;
            UpdateInstallButton(); RebuildDefault();
        }

        void RematchAll() {
            foreach (DeviceSetup s in _items)
                if (!s.DriverManual) { s.Driver = _shell.Catalog.Match(s.Device); UpdateRow(s); }
            if (_cur != null) ShowDriver(_cur);
        }

        /// <summary>
        /// Keeps the order of _items, which StartInstall relies on to pair sel[i] with jobs[i].
        /// </summary>
        List<DeviceSetup> Checked() { return _items.Where(delegate(DeviceSetup x) { return x.Item.Checked; }).ToList(); }

        void UpdateInstallButton() {
            int n = Checked().Count;
            // For example, with 3 rows checked the button reads "설치하기 (3대)".
            btnInstall.Text = n > 0 ? "설치하기 (" + n + "대)" : "설치하기";
            btnInstall.Enabled = n > 0 && !Busy;
        }

        void RebuildDefault() {
            string keep = cboDefault.SelectedItem as string;
            // The flag is true when only the placeholder existed and was selected, which is the
            // state before any printer name was ever listed.
            bool wasJustStarted = cboDefault.Items.Count <= 1 && keep == "지정 안 함";
            cboDefault.BeginUpdate(); cboDefault.Items.Clear(); cboDefault.Items.Add("지정 안 함");
            foreach (DeviceSetup s in Checked())
                foreach (string name in s.PrinterNames()) cboDefault.Items.Add(name);
            // The previous choice is kept by matching its text. For example, if the user renamed
            // the chosen printer, IndexOf returns -1 and the first listed printer is picked.
            int idx = keep != null ? cboDefault.Items.IndexOf(keep) : -1;
            // 처음 추가된 첫 프린터를 기본값으로
            if (idx < 0 || (wasJustStarted && cboDefault.Items.Count > 1)) idx = cboDefault.Items.Count > 1 ? 1 : 0;
            cboDefault.SelectedIndex = idx;
            cboDefault.EndUpdate();
        }

        void PickDriver() {
            if (_cur == null) return;
            if (_shell.Catalog == null) { MessageBox.Show(this, "드라이버 목록을 아직 불러오지 못했습니다.", "안내"); return; }
            // Unknown devices open the dialog with an empty keyword, so the whole catalog is
            // listed.
            string keyword = _cur.Device.ModelText == "알 수 없는 장치" ? "" : _cur.Device.ModelText;
            using (DriverListForm f = new DriverListForm(_shell.Catalog, true, keyword)) {
                if (f.ShowDialog(this) == DialogResult.OK && f.SelectedDriver != null) {
                    // DriverManual stops RematchAll from replacing this choice when the catalog
                    // reloads.
                    _cur.Driver = f.SelectedDriver; _cur.DriverManual = true;
                    ShowDriver(_cur); UpdateRow(_cur);
                }
            }
        }

        void OpenManualInstall() {
            if (Busy) return;
            // Uses the selected device's IP, or else whatever is typed in the range box; only an
            // IPv4 address counts.
            string ip = _cur != null ? _cur.Device.Ip : txtRange.Text.Trim();
            IPAddress parsed;
            bool hasIp = IPAddress.TryParse(ip, out parsed) && parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
            string message = "Windows 프린터 추가 화면을 열어요.\r\n\r\n1. [원하는 프린터가 목록에 없습니다] 선택\r\n2. [TCP/IP 주소 또는 호스트 이름으로 프린터 추가] 선택\r\n3. 복합기 IP 입력\r\n4. 제조사/모델을 고르거나 [디스크 있음]에서 준비한 INF 파일 선택";
            if (hasIp) message += "\r\n\r\n선택한 복합기 IP: " + ip + "\r\nIP를 복사한 뒤 설치 화면을 열까요?";
            else message += "\r\n\r\n설치 화면을 열까요?";
            if (MessageBox.Show(this, message, "수동 프린터 설치", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
            try {
                // The IP is copied only after the user confirms, so the clipboard stays untouched
                // on Cancel.
                if (hasIp) Clipboard.SetText(ip);
                // rundll32 with printui.dll,PrintUIEntry /il opens the Windows Add Printer wizard.
                // The full path into the system directory is used instead of relying on a PATH
                // search.
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "rundll32.exe"), "printui.dll,PrintUIEntry /il");
                psi.UseShellExecute = true;
                Process.Start(psi);
                Status("수동 설치 화면을 열었어요. Windows 안내에 따라 설치를 완료하세요.", Theme.Brand);
            } catch (Exception ex) {
                MessageBox.Show(this, "수동 설치 화면을 열지 못했어요. " + ex.Message, "안내");
            }
        }

        void SetBusy(bool busy) {
            Busy = busy; _shell.UpdateWorkState();
            btnManual.Enabled = !busy;
            btnScan.Enabled = btnAdd.Enabled = txtRange.Enabled = !busy;
            cboDefault.Enabled = chkTest.Enabled = !busy;
            // The list stays enabled while work runs; Busy still blocks edits in the detail pane.
            lv.Enabled = true;              // 처리 중에도 설치 대상을 확인할 수 있게 함
            progress.Style = busy ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            if (!busy) progress.Value = 0;
            UpdateInstallButton();
            // ShowDetail is rerun so the detail controls pick up the new Busy value.
            if (_cur != null) ShowDetail(_cur);
        }

        void Background(ThreadStart work) {
            // This runs on the calling UI thread before the worker starts, so the buttons are
            // disabled before a second click can arrive.
            SetBusy(true);
            Thread t = new Thread(delegate() {
                try { work(); }
                catch (Exception e) { Status("오류: " + e.Message, Theme.Bad); }
                finally { _shell.UI(delegate { SetBusy(false); }); }
            });
            // A background thread doesn't keep the process alive when the form closes.
            t.IsBackground = true; t.Start();
        }

        void Scan() {
            // An empty target list means the range text couldn't be read, so the user is prompted
            // and no work starts.
            List<IPAddress> targets = Snmp.RangeTargets(txtRange.Text);
            if (targets.Count == 0) { MessageBox.Show(this, "검색 대역을 192.168.0. 처럼 입력해 주세요.", "안내"); return; }
            Status("복합기를 찾고 있어요... (약 10초)", Theme.Brand);
            Background(delegate {
                // The catalog is read once so that discovery uses a single snapshot.
                Catalog catalog = _shell.Catalog;
                List<DeviceInfo> found = PrinterDiscovery.Scan(targets, catalog);
                _shell.UI(delegate {
                    // Devices are pre-checked only when exactly one is found. For example, one
                    // result is checked and selected, while three results are listed unchecked.
                    foreach (DeviceInfo d in found) AddDevice(d, found.Count == 1);
                    if (found.Count == 0) Status("복합기를 찾지 못했어요. 복합기 화면에서 IP를 확인해 [IP로 추가]를 눌러 주세요.", Theme.Bad);
                    else Status("복합기 " + found.Count + "대를 찾았어요. 설치할 복합기를 체크하세요.", Theme.Ok);
                });
            });
        }

        void AddByIp() {
            string ip = Snmp.DecimalIp(txtRange.Text.Trim());
            IPAddress parsed;
            // The four-part test rejects short forms such as "10.1", which IPAddress.TryParse
            // would otherwise accept.
            if (!IPAddress.TryParse(ip, out parsed) || ip.Split('.').Length != 4) {
                MessageBox.Show(this, "검색 대역 칸에 복합기 IP 전체를 입력한 뒤 눌러 주세요.\r\n(예: 192.168.0.53)", "안내"); return;
            }
            Status(ip + " 확인 중...", Theme.Brand);
            Background(delegate {
                DeviceInfo dev = Snmp.Query(ip, Settings.SnmpCommunity);
                // A reply counts only when the query returned a device with non-blank Combined
                // text. Without one, a bare DeviceInfo holding just the IP is still added and
                // checked, so the user can pick its driver by hand.
                bool answered = dev != null && dev.Combined.Trim().Length > 0;
                if (dev == null) dev = new DeviceInfo { Ip = ip };
                _shell.UI(delegate { AddDevice(dev, true);
                    Status(answered ? ip + " 추가: " + dev.ModelText : ip + " 에서 모델 정보를 받지 못했어요. 드라이버를 직접 골라 주세요.",
                           answered ? Theme.Ok : Theme.Warn); });
            });
        }

        static long IpKey(string ip) {
            long n = 0; foreach (string p in ip.Split('.')) { int v; int.TryParse(p, out v); n = n * 256 + v; }
            return n;
        }

        // ---------------- 설치 ----------------

        void StartInstall() {
            // All checks run on the UI thread before any work starts. The first invalid setup is
            // revealed in the list and the method returns, so nothing is installed.
            List<DeviceSetup> sel = Checked();
            if (sel.Count == 0) return;
            if (_shell.Catalog == null) { MessageBox.Show(this, "드라이버 목록을 불러오지 못해 설치할 수 없어요.\r\n인터넷 연결을 확인해 주세요.", "안내"); return; }
            // Index 0 is the placeholder, which means no default printer.
            string defName = cboDefault.SelectedIndex > 0 ? cboDefault.SelectedItem as string : null;
            // 화면에 보이는 이름과 실제 설치 이름이 달라지지 않게, 조건이 확정된 시점에 한 번만 만든다.
            List<PrinterJob> jobs = new List<PrinterJob>();
            List<string> planned = new List<string>();
            List<string> existing = new List<string>();
            foreach (DeviceSetup s in sel) {
                PrinterJob j = s.BuildJob(defName);
                string who = s.Device.ModelText + " (" + s.Device.Ip + ")";
                if (j.Driver == null) { Reveal(s); MessageBox.Show(this, who + "\r\n드라이버를 먼저 골라 주세요.", "안내"); return; }
                if (j.Options.Count == 0) { Reveal(s); MessageBox.Show(this, who + "\r\n인쇄 프리셋을 하나 이상 골라 주세요.", "안내"); return; }
                // An empty name, or one containing \ , ! or ", is rejected.
                if (j.BaseName.Length == 0 || j.BaseName.IndexOfAny(new char[] { '\\', ',', '!', '"' }) >= 0) {
                    Reveal(s); MessageBox.Show(this, who + "\r\n프린터 이름을 확인해 주세요. (\\ , ! \" 는 쓸 수 없어요)", "안내"); return;
                }
                foreach (PrintOption po in j.Options) {
                    string nm = j.NameFor(po);
                    // Duplicates are compared without case across every device's planned names.
                    // For example, two devices that both produce "Office Color" stop the install.
                    if (planned.Contains(nm, StringComparer.OrdinalIgnoreCase)) {
                        MessageBox.Show(this, "같은 프린터 이름이 두 번 나와요: " + nm + "\r\n프린터 이름을 바꿔 주세요.", "안내"); return;
                    }
                    planned.Add(nm);
                    // Each name that already exists on this machine is collected, so the user is
                    // asked once for all of them.
                    if (Native.PrinterExists(nm)) existing.Add(nm);
                }
                jobs.Add(j);
            }
            // 이미 있는 프린터 이름이면 덮어쓸지 여부
            if (existing.Count > 0) {
                DialogResult ask = MessageBox.Show(this,
                    "이미 같은 이름의 프린터가 있어요.\r\n\r\n" + string.Join("\r\n", existing.Take(10).ToArray()) +
                    (existing.Count > 10 ? "\r\n… 외 " + (existing.Count - 10) + "개" : "") +
                    "\r\n\r\n[예] 기존 프린터를 지우고 새로 설치\r\n[아니요] 취소 (프린터 이름을 바꿔서 다시 시도)",
                    "이름 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (ask != DialogResult.Yes) return;
                // Agreeing sets Replace on every job, including jobs whose names did not clash.
                foreach (PrinterJob j in jobs) j.Replace = true;
            }
            // The checkbox is read here, on the UI thread, before the worker starts.
            bool testPage = chkTest.Checked;
            foreach (DeviceSetup s in sel) SetStatus(s, "대기 중", Theme.Muted);
            Status("설치를 시작합니다...", Theme.Brand);

            Background(delegate {
                // The lease is held across all jobs, the default-printer step and the test pages.
                using (SetupLease.EnterInstall()) {
                Printing printing = new Printing(_shell.Catalog, _shell.Logger.Write);
                List<string> installedNames = new List<string>();
                string lastDefault = null;
                int ok = 0;
                int warned = 0;
                // Jobs run one at a time. sel[i] matches jobs[i] because jobs were appended in sel
                // order and any validation failure returned before this point.
                for (int i = 0; i < jobs.Count; i++) {
                    DeviceSetup s = sel[i];
                    PrinterJob job = jobs[i];
                    Status("[" + (i + 1) + "/" + jobs.Count + "] " + job.BaseName + " 설치 중...", Theme.Brand);
                    List<string> made = new List<string>();
                    string last = ""; string defMade;
                    // The callback runs on the worker thread. It forwards each message to the
                    // row's status cell and keeps the latest one in last for the final text and
                    // tooltip.
                    bool done = printing.Install(job, delegate(string msg) {
                        last = msg; _shell.UI(delegate { SetStatus(s, Short(msg), msg.StartsWith("실패") ? Theme.Bad : Theme.Brand); });
                    }, made, out defMade);
                    // When several jobs report a default printer, the last one wins, and
                    // SetDefault is called once after the loop.
                    if (defMade != null) lastDefault = defMade;
                    // Names are collected even from failed jobs, so they are counted in the
                    // summary and receive test pages.
                    installedNames.AddRange(made);
                    if (done) ok++;
                    // A successful job whose last message contains "확인 필요" counts as a warning
                    // instead of a clean success.
                    bool softWarn = done && last.Contains("확인 필요");
                    if (softWarn) warned++;
                    string finalText = !done ? Short(last.StartsWith("실패") ? last : "실패")
                                     : softWarn ? "완료 (옵션 확인)" : "✔ 완료";
                    Color finalColor = !done ? Theme.Bad : softWarn ? Theme.Warn : Theme.Ok;
                    // Successful rows are unchecked so that a rerun retries only failures. Because
                    // _loading is false, the ItemChecked handler also refreshes the button and the
                    // default list.
                    _shell.UI(delegate { SetStatus(s, finalText, finalColor); s.Item.ToolTipText = last; if (done) s.Item.Checked = false; });
                }
                // The text stays empty when no job reported a default printer.
                string defaultText = lastDefault == null ? "" : printing.SetDefault(lastDefault) ? " · 기본 프린터: " + lastDefault : " · 기본 프린터 설정 실패: " + lastDefault;
                if (testPage) foreach (string nm in installedNames) Printing.PrintTestPage(nm);

                // fail counts devices, while installedNames counts printers, and one device can
                // create several. Example: the first device succeeds with 2 printers and the
                // second fails, giving "프린터 2개 설치 완료 · 실패 1대".
                int fail = jobs.Count - ok;
                string summary = "프린터 " + installedNames.Count + "개 설치 완료" + (fail > 0 ? " · 실패 " + fail + "대" : "") +
                                 defaultText;
                Status(summary, fail > 0 ? Theme.Bad : (warned > 0 ? Theme.Warn : Theme.Ok));
                _shell.UI(delegate {
                    // The " · " separators of the status-line summary become line breaks in the
                    // dialog.
                    string msg = summary.Replace(" · ", "\r\n");
                    if (warned > 0) msg += "\r\n\r\n일부 인쇄 옵션은 드라이버가 저장하지 않았어요.\r\n인쇄 기본 설정에서 한 번 확인해 주세요.";
                    msg += fail > 0 ? "\r\n\r\n실패한 복합기는 목록의 상태에 마우스를 올려 이유를 확인하세요.\r\n고객센터: " + Settings.Phone
                                    : "\r\n\r\n이제 인쇄해 보세요!";
                    MessageBox.Show(this, msg, fail > 0 ? "설치 결과" : "설치 완료",
                        MessageBoxButtons.OK, fail > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                });
                } // using SetupLease.EnterInstall
            });
        }

        static string Short(string s) {
            // Success messages collapse to a check mark. Others are cut at 22 characters, so a
            // 30-character message shows 22 characters followed by "…".
            if (s.StartsWith("설치 완료")) return "✔ 완료";
            return s.Length > 22 ? s.Substring(0, 22) + "…" : s;
        }

        /// <summary>
        /// Selecting the row triggers SelectedIndexChanged, which shows its details next to the
        /// validation message.
        /// </summary>
        void Reveal(DeviceSetup s) { s.Item.Selected = true; s.Item.EnsureVisible(); }
    }
}
