/*
 * Shows a modal picker for a network copier, either to register an address-book entry or to run a
 * scan connection test, and fills its list from an SNMP scan run on a background thread. The
 * constructor builds the controls. Registration mode adds name, English-name and receiving-PC
 * fields, and the OK handler checks the input in a fixed order. The scan thread turns each device
 * into a line of the form "IP   model [tags]" and hands the list to the UI thread through
 * BeginInvoke, which clears `_scanning` and enables the combo and the OK button. The public
 * properties read the copier IP and model back out of that combo text, and `UpdateInfo` refreshes
 * the hint label after each change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PrinterSetup
{
    /// <summary>
    /// 네트워크에서 복합기를 찾아 고르는 창.
    /// 주소록 등록 또는 스캔 연결 테스트에 쓸 복합기를 선택합니다.
    /// </summary>
    class CopierPickDialog : Form
    {
        /// <summary>
        /// Added to entries whose device is not recognised by either the Canon or the Kyocera
        /// address-book check; `IsAuto` and `Model` look for it and strip it, including its leading
        /// spaces.
        /// </summary>
        public const string ManualTag = "  (직접 등록)";
        private readonly ComboBox cbo;
        private readonly TextBox txtName, txtEnglish;
        private readonly ComboBox cboHost;
        private readonly Label lblInfo;
        private readonly string _share;
        private readonly bool _test;
        /// <summary>
        /// Used to preselect the matching scan result, or prefilled as typed text when the scan
        /// finds nothing.
        /// </summary>
        private string _initialIp = "";
        /// <summary>
        /// Stays true until the scan result is applied on the UI thread; while true, OK refuses to
        /// proceed and `UpdateInfo` shows only the waiting text.
        /// </summary>
        private bool _scanning = true;

        /// <summary>
        /// `txtEnglish` and `txtName` exist only in registration mode, so in test mode these
        /// properties return "".
        /// </summary>
        public string EnglishName { get { return txtEnglish == null ? "" : txtEnglish.Text.Trim(); } }
        /// <summary>
        /// `cboHost` is created only in registration mode; the OK handler reads this only when not
        /// testing, and `UpdateInfo` checks `cboHost` for null instead.
        /// </summary>
        public string SelectedHost { get { return cboHost.Text.Trim(); } }
        public string EntryName { get { return txtName == null ? "" : txtName.Text.Trim().Replace("|", ""); } }
        public bool Favorite { get { return true; } }
        /// <summary>
        /// False only when the current combo text ends with `ManualTag`.
        /// </summary>
        public bool IsAuto { get { return !cbo.Text.EndsWith(ManualTag); } }
        public string Model
        {
            get
            {
                string s = cbo.Text.Replace(ManualTag, "").Trim();
                string ip = CopierIp;
                return s.StartsWith(ip) ? s.Substring(ip.Length).Trim() : "";
            }
        }
        public string CopierIp
        {
            get
            {
                // The dotted-quad prefix at the start is passed through `Snmp.DecimalIp`; without
                // a match the whole trimmed text is returned, such as a typed host.
                var m = Regex.Match(cbo.Text.Trim(), @"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}");
                return m.Success ? Snmp.DecimalIp(m.Value) : cbo.Text.Trim();
            }
        }

        /// <summary>
        /// `share` appears in the destination path and, with `scanUser` and `scanPassword`, is
        /// passed to Kyocera validation.
        /// </summary>
        public CopierPickDialog(string share, bool testMode, string initialIp, string initialName, string scanUser, string scanPassword)
        {
            _share = share;
            _test = testMode;
            Text = testMode ? "스캔 연결 테스트" : "복합기 주소록에 등록";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Font = Theme.F(9.5f);
            // Registration mode is taller because it adds three input rows.
            ClientSize = new Size(420, testMode ? 236 : 358);

            var title = Theme.MakeLabel(testMode ? "어느 복합기로 테스트할까요?" : "어느 복합기에 등록할까요?", 20, 16, Theme.F(12, FontStyle.Bold), Theme.Text);
            title.BackColor = Color.White;
            Controls.Add(title);
            var sub = Theme.MakeLabel(testMode ? "선택한 복합기만 검사해요. 이전 기록은 제외해요." : "신도리코·캐논 10기종 SMB (추가 8기종 호환 확인)·교세라 M6630 / MA3500cifx", 20, 46, Theme.F(9), Theme.Muted);
            sub.BackColor = Color.White;
            Controls.Add(sub);

            var copierLabel = Theme.MakeLabel("복합기", 20, 86, Theme.F(9.5f, FontStyle.Bold), Theme.Text);
            copierLabel.BackColor = Color.White;
            Controls.Add(copierLabel);
            // This is a fixed list during the scan; it switches to an editable DropDown only when
            // the scan finds nothing.
            cbo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(110, 82), Width = 290 };
            cbo.Items.Add("복합기 검색중 잠시만 기다려주세요");
            cbo.SelectedIndex = 0;
            cbo.Enabled = false;
            _initialIp = initialIp == null ? "" : initialIp;
            cbo.SelectedIndexChanged += delegate { UpdateInfo(); };
            // TextChanged is also needed because typing in DropDown mode changes the text without
            // changing the selected index.
            cbo.TextChanged += delegate { UpdateInfo(); };
            Controls.Add(cbo);

            int infoY = 112;
            if (!testMode)
            {
                var nameLabel = Theme.MakeLabel("주소록 이름", 20, 124, Theme.F(9.5f, FontStyle.Bold), Theme.Text);
                nameLabel.BackColor = Color.White;
                Controls.Add(nameLabel);
                txtName = new TextBox { Location = new Point(110, 120), Width = 290, MaxLength = 24, Text = initialName == null ? "" : initialName };
                Controls.Add(txtName);
                var hint = Theme.MakeLabel("복합기 화면에 보일 사용자 이름 (예: 홍길동)", 110, 146, Theme.F(8f), Theme.Muted);
                hint.BackColor = Color.White;
                Controls.Add(hint);

                var englishLabel = Theme.MakeLabel("이름(영문)", 20, 174, Theme.F(9.5f, FontStyle.Bold), Theme.Text);
                englishLabel.BackColor = Color.White;
                Controls.Add(englishLabel);
                // The English name is derived from the name and regenerated on every name edit,
                // which overwrites any manual change.
                txtEnglish = new TextBox { Location = new Point(110, 170), Width = 290, MaxLength = 32, Text = KyoceraAddressBook.EnglishName(txtName.Text) };
                Controls.Add(txtEnglish);
                txtName.TextChanged += delegate { txtEnglish.Text = KyoceraAddressBook.EnglishName(txtName.Text); };
                var hint2 = Theme.MakeLabel("교세라용 자동 영문 변환 · 필요하면 수정하세요", 110, 196, Theme.F(8f), Theme.Muted);
                hint2.BackColor = Color.White;
                Controls.Add(hint2);

                var hostLabel = Theme.MakeLabel("받을 PC", 20, 220, Theme.F(9.5f, FontStyle.Bold), Theme.Text);
                hostLabel.BackColor = Color.White;
                Controls.Add(hostLabel);
                cboHost = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(110, 216), Width = 290 };
                // The machine name comes first and is the default, followed by the local addresses
                // with duplicates skipped.
                cboHost.Items.Add(Environment.MachineName);
                foreach (string a in Snmp.LocalAddresses())
                {
                    if (!cboHost.Items.Contains(a)) cboHost.Items.Add(a);
                }
                cboHost.SelectedIndex = 0;
                Controls.Add(cboHost);
                cboHost.SelectedIndexChanged += delegate { UpdateInfo(); };
                infoY = 262;
            }
            lblInfo = Theme.MakeLabel("", 110, infoY, Theme.F(8.5f), Theme.Muted);
            lblInfo.BackColor = Color.White;
            lblInfo.AutoSize = false;
            lblInfo.Size = new Size(290, testMode ? 52 : 24);
            Controls.Add(lblInfo);

            int btnY = testMode ? 178 : 300;
            Button ok = Theme.Primary(testMode ? "테스트" : "등록", 200, btnY, 96, 40);
            // Stays disabled until the scan result has been applied.
            ok.Enabled = false;
            ok.Click += delegate
            {
                // In test mode an empty IP is accepted at once; the info label says only this PC
                // is then checked.
                if (_test && CopierIp.Length == 0) { DialogResult = DialogResult.OK; return; }
                // Only the shape is checked, four groups of one to three digits, so values above
                // 255 pass.
                if (!Regex.IsMatch(CopierIp, @"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}$"))
                {
                    MessageBox.Show(this, "복합기 IP를 확인해 주세요. (예: 192.168.0.191)", "안내");
                    return;
                }
                // This is a second guard while the scan is still running.
                if (_scanning)
                {
                    MessageBox.Show(this, "복합기를 찾는 중이에요. 잠시만 기다려 주세요.", "안내");
                    return;
                }
                if (!_test && EntryName.Length == 0)
                {
                    MessageBox.Show(this, "주소록 이름(사용자 이름)을 입력해 주세요.", "안내");
                    txtName.Focus();
                    return;
                }
                // Kyocera-specific validation runs only for a recognised Kyocera model; an
                // ArgumentException shows its message and keeps the dialog open.
                if (!_test && KyoceraAddressBook.IsSupported(Model))
                {
                    try
                    {
                        KyoceraAddressBook.Validate(CopierIp, EntryName, EnglishName, SelectedHost, share, scanUser, scanPassword);
                    }
                    catch (ArgumentException ex)
                    {
                        MessageBox.Show(this, ex.Message, "안내");
                        return;
                    }
                }
                DialogResult = DialogResult.OK;
            };
            Controls.Add(ok);
            Button cancel = Theme.Secondary("취소", 304, btnY, 96, 40);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            // Shows the waiting text before the scan starts.
            UpdateInfo();
            var th = new Thread(delegate ()
            {
                var results = new List<string>();
                try
                {
                    // Devices that do not look like printers are skipped; if the scan throws, the
                    // empty catch keeps whatever was collected, possibly nothing.
                    Dictionary<string, DeviceInfo> found = Snmp.Scan(Snmp.LocalTargets(), Settings.SnmpCommunity, 2500, 2);
                    var printers = new List<DeviceInfo>();
                    var others = new List<DeviceInfo>();
                    foreach (DeviceInfo d in found.Values)
                    {
                        if (!Snmp.LooksLikePrinter(d)) continue;
                        string s = d.Combined.ToUpperInvariant();
                        // Preferred vendors are listed first; the uppercase copy makes the Latin
                        // names match regardless of case.
                        bool isPreferred = s.Contains("SINDOH") || s.Contains("신도리코") || s.Contains("KONICA") || s.Contains("BIZHUB");
                        if (isPreferred) printers.Add(d);
                        else others.Add(d);
                    }
                    // Compares numeric keys, so .9 sorts before .10, unlike a string sort.
                    Comparison<DeviceInfo> byIp = delegate (DeviceInfo a, DeviceInfo b) { return IpKey(a.Ip).CompareTo(IpKey(b.Ip)); };
                    printers.Sort(byIp);
                    others.Sort(byIp);
                    foreach (DeviceInfo d in printers) results.Add(d.Ip + "   " + d.ModelText);
                    foreach (DeviceInfo d in others)
                    {
                        results.Add(d.Ip + "   " + d.ModelText + (CanonAddressBook.IsCompatibility(d.Combined) ? " [SMB 호환 확인]" : "") + (CanonAddressBook.IsSupported(d.Combined) || KyoceraAddressBook.IsSupported(d.Combined) ? "" : ManualTag));
                    }
                }
                catch { }
                // Marshals the result to the UI thread; the outer catch swallows a failure such as
                // the form having closed before the scan ended.
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        // Cleared first so that the events raised by the item changes and the
                        // final `UpdateInfo` show real info.
                        _scanning = false;
                        cbo.Items.Clear();
                        cbo.Enabled = true;
                        ok.Enabled = true;
                        foreach (string r in results) cbo.Items.Add(r);
                        int pick = -1;
                        for (int i = 0; i < results.Count; i++)
                        {
                            if (_initialIp.Length > 0 && results[i].StartsWith(_initialIp + " ")) pick = i;
                        }
                        if (pick < 0 && results.Count > 0) pick = 0;
                        // With no results the combo becomes editable and is prefilled with the
                        // initial IP so the user can type one.
                        if (results.Count == 0)
                        {
                            cbo.DropDownStyle = ComboBoxStyle.DropDown;
                            cbo.Text = _initialIp;
                        }
                        else if (pick >= 0) cbo.SelectedIndex = pick;
                        UpdateInfo();
                        if (txtName != null && cbo.Text.Length > 0)
                        {
                            txtName.Focus();
                            txtName.SelectAll();
                        }
                    });
                }
                catch { }
            });
            th.IsBackground = true;
            // Started on Load so the window handle exists before the thread calls BeginInvoke.
            Load += delegate { th.Start(); };
            Shown += delegate
            {
                // The combo already holds the placeholder text, so the name field gets focus as
                // soon as the dialog is shown.
                if (txtName != null && cbo.Text.Length > 0)
                {
                    txtName.Focus();
                    txtName.SelectAll();
                }
            };
        }

        private static long IpKey(string ip)
        {
            long v = 0;
            foreach (string p in ip.Split('.'))
            {
                int n; int.TryParse(p, out n);
                v = v * 256 + n;
            }
            return v;
        }

        private void UpdateInfo()
        {
            // Checks run in priority order: scanning first, then nothing found with an empty box,
            // then an empty IP, and finally the destination path.
            if (_scanning) { lblInfo.Text = "복합기 검색중 잠시만 기다려주세요"; return; }
            if (cbo.DropDownStyle == ComboBoxStyle.DropDown && cbo.Items.Count == 0 && cbo.Text.Length == 0)
            {
                lblInfo.Text = "복합기를 찾지 못했어요. 복합기 IP를 직접 입력해 주세요.";
                return;
            }
            string ip = CopierIp;
            if (ip.Length == 0) { lblInfo.Text = _test ? "비워 두면 이 PC만 점검해요." : "목록에서 고르거나 직접 입력하세요."; return; }
            // Test mode has no host combo, so the PC address comes from `CopierAbbr.PcIpFor` for
            // the chosen copier IP.
            string host = cboHost == null ? CopierAbbr.PcIpFor(ip) : SelectedHost;
            lblInfo.Text = "이 PC: " + Environment.MachineName + " · 목적지: \\\\" + host + "\\" + _share;
        }
    }
}
