using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PrinterSetup
{
    // The window: a top bar (back home, title, catalog state, driver list) over one view at a time.
    // Compact: the standalone FTP program, only the FTP panel.
    internal class MainForm : Form
    {
        public readonly Logger Logger = new Logger();
        public Catalog Catalog;
        public event EventHandler CatalogLoaded;

        /// <summary>
        /// In compact mode the top bar, _content and _status are never created, so UpdateWorkState
        /// checks _back for null. ShowView and LoadCatalog expect the full layout.
        /// </summary>
        readonly bool _compact;
        readonly List<ScanPanelBase> _panels = new List<ScanPanelBase>();
        Panel _content;
        Label _title, _status;
        Button _back;
        Control _view, _scan;
        HomeView _home;
        InstallView _install;
        FixView _fix;
        SupportView _support;
        TabControl _tabs;
        ScannerDriverDialog _scanDriver;

        public MainForm() : this(false) { }

        public MainForm(bool compact)
        {
            _compact = compact;
            Font = Theme.F(9.5f);
            BackColor = Theme.Bg;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // Closing is refused while any view, scan panel or the scan driver dialog reports
                // work in progress.
                if (!Working) return;
                e.Cancel = true;
                MessageBox.Show(this, "작업이 진행 중이에요. 끝난 뒤에 닫아 주세요.", "안내");
            };
            if (compact)
            {
                Text = "MELTATRA FTP";
                ClientSize = new Size(440, 466);
                FtpScanPanel ftp = new FtpScanPanel(this, true);
                ftp.Bounds = new Rectangle(0, 0, 440, 466);
                // The FTP panel is added to _panels so Working also covers it in compact mode.
                _panels.Add(ftp);
                Controls.Add(ftp);
                return;
            }

            Text = Settings.ProductName;
            ClientSize = new Size(1000, 656);
            Panel top = new Panel();
            top.Bounds = new Rectangle(0, 0, 1000, 56);
            top.BackColor = Theme.Card;
            top.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen pen = new Pen(Color.FromArgb(220, 228, 240))) e.Graphics.DrawLine(pen, 0, 55, 1000, 55);
            };
            _back = Theme.Secondary("← 처음으로", 20, 11, 118, 34);
            _back.Click += delegate { OpenHome(); };
            _title = Theme.MakeLabel("", 24, 15, Theme.F(13f, FontStyle.Bold), Theme.Navy);
            _status = Theme.MakeLabel("", 430, 19, Theme.F(9f), Theme.Muted);
            _status.AutoSize = false;
            _status.AutoEllipsis = true;
            _status.TextAlign = ContentAlignment.TopRight;
            _status.Size = new Size(390, 20);
            Button drivers = Theme.Secondary("드라이버 목록", 836, 11, 144, 34);
            drivers.Click += delegate { OpenDrivers(); };
            top.Controls.AddRange(new Control[] { _back, _title, _status, drivers });
            Controls.Add(top);

            _content = new Panel();
            _content.Bounds = new Rectangle(0, 56, 1000, 600);
            Controls.Add(_content);
            OpenHome();
            // The catalog is loaded on Load rather than in the constructor, so the window handle
            // exists when the worker calls BeginInvoke through UI.
            Load += delegate { LoadCatalog(); };
        }

        public InstallView Install { get { return _install ?? (_install = new InstallView(this)); } }

        public void OpenHome() { ShowView(_home ?? (_home = new HomeView(this)), Settings.ProductName); }
        public void OpenInstall() { ShowView(Install, "프린터 설치"); }
        public void OpenScan() { ShowView(_scan ?? (_scan = BuildScan()), "스캔 설치"); }

        public void OpenFix()
        {
            ShowView(_fix ?? (_fix = new FixView(this)), "프린터 관리 · 문제 해결");
            // The list is refreshed on every open, not only the first.
            _fix.RefreshList();
        }

        public void OpenSupport()
        {
            ShowView(_support ?? (_support = new SupportView(this)), "고객센터");
            _support.Collect();
        }

        void ShowView(Control view, string title)
        {
            // Switching away is blocked while work runs; showing the current view again is
            // allowed.
            if (view != _view && Working) return;
            // Each view is added and sized once. Later visits only toggle visibility, so the state
            // typed into a view is kept.
            if (view.Parent == null)
            {
                view.Bounds = new Rectangle(Point.Empty, _content.Size);
                _content.Controls.Add(view);
            }
            foreach (Control c in _content.Controls) c.Visible = c == view;
            _view = view;
            _back.Visible = view != _home;
            _title.Left = view == _home ? 24 : 152;
            _title.Text = title;
        }

        Control BuildScan()
        {
            Panel view = new Panel();
            view.BackColor = Theme.Bg;
            _tabs = new TabControl();
            _tabs.Bounds = new Rectangle(4, 8, 992, 520);
            _tabs.Font = Theme.F(10f);
            // Tabs cannot change while a panel is working.
            _tabs.Selecting += delegate(object s, TabControlCancelEventArgs e) { if (Working) e.Cancel = true; };
            AddTab("SMB 공유 폴더", new SmbScanPanel(this));
            AddTab("FTP", new FtpScanPanel(this));
            AddTab("BOX", new BoxScanPanel(this));
            AddTab("E-MAIL", new MailScanPanel(this));
            view.Controls.Add(_tabs);
            Button driver = Theme.Secondary("PC 스캔 드라이버", 20, 542, 180, 38);
            driver.Click += delegate
            {
                using (ScannerDriverDialog dialog = new ScannerDriverDialog(this))
                {
                    // The open dialog is kept in _scanDriver so Working can see its IsWorking. It
                    // is cleared after disposal, and the back button is re-evaluated.
                    _scanDriver = dialog;
                    dialog.ShowDialog(this);
                }
                _scanDriver = null;
                UpdateWorkState();
            };
            view.Controls.Add(driver);
            view.Controls.Add(Theme.MakeLabel("복합기 대신 PC에서 스캔하려면 제조사 스캔 드라이버를 설치하세요.", 212, 552, Theme.F(9f), Theme.Muted));
            return view;
        }

        void AddTab(string title, ScanPanelBase panel)
        {
            TabPage page = new TabPage(title);
            page.BackColor = Theme.Bg;
            panel.Dock = DockStyle.Fill;
            page.Controls.Add(panel);
            _tabs.TabPages.Add(page);
            _panels.Add(panel);
        }

        void OpenDrivers()
        {
            if (Catalog == null)
            {
                MessageBox.Show(this, "드라이버 목록을 아직 불러오지 못했어요.\r\n인터넷 연결을 확인해 주세요.", "안내");
                return;
            }
            using (DriverListForm f = new DriverListForm(Catalog, false, "")) f.ShowDialog(this);
        }

        bool Working
        {
            // Views and panels are created lazily, so any that were never opened are null or
            // absent and count as idle.
            get
            {
                if (_install != null && _install.Busy) return true;
                if (_fix != null && _fix.Resetting) return true;
                foreach (ScanPanelBase p in _panels) if (p.IsWorking) return true;
                return _scanDriver != null && _scanDriver.IsWorking;
            }
        }

        public void UpdateWorkState()
        {
            // This may be called from worker threads, so it re-posts itself to the UI thread.
            if (InvokeRequired) { UI(UpdateWorkState); return; }
            if (_back != null) _back.Enabled = !Working;
        }

        public void UI(Action action)
        {
            // Callbacks arriving after the form is gone are dropped, and the exception BeginInvoke
            // throws once the handle is destroyed is swallowed.
            if (IsDisposed) return;
            if (!InvokeRequired) { action(); return; }
            try { BeginInvoke(action); } catch (InvalidOperationException) { }
        }

        void LoadCatalog()
        {
            _status.Text = "드라이버 목록을 불러오는 중...";
            Thread worker = new Thread(delegate()
            {
                Catalog loaded = null;
                // This message is shown only when ServerUrls is empty; otherwise it is replaced by
                // the last failure.
                string error = "드라이버 서버 주소가 설정되지 않았어요.";
                // URLs are tried in order and the first one that loads wins.
                foreach (string url in Settings.ServerUrls)
                {
                    try { loaded = Catalog.Load(url); break; }
                    catch (Exception ex) { error = ex.Message; Logger.Write("드라이버 목록 실패: " + url + " · " + ex.Message); }
                }
                UI(delegate
                {
                    if (loaded == null)
                    {
                        Logger.Write("드라이버 목록을 불러오지 못함: " + error);
                        _status.Text = "드라이버 목록을 불러오지 못했어요 · " + error;
                        _status.ForeColor = Theme.Bad;
                        return;
                    }
                    // The catalog is assigned and CatalogLoaded is raised on the UI thread, so
                    // handlers can touch controls directly.
                    Catalog = loaded;
                    Logger.Write("드라이버 목록: " + loaded.ServerUrl + " · " + loaded.Drivers.Count + "개");
                    _status.Text = "드라이버 " + loaded.Drivers.Count + "개 준비됨";
                    _status.ForeColor = Theme.Ok;
                    if (CatalogLoaded != null) CatalogLoaded(this, EventArgs.Empty);
                });
            });
            // A background thread does not keep the process alive if the window closes while
            // loading.
            worker.IsBackground = true;
            worker.Start();
        }
    }
}
