/*
 * A dialog lists driver ZIP files from the NAS, filtered by search text and brand, and saves the
 * selected one to disk, doing both the list load and the download on background threads. It
 * reports back through BeginInvoke, and a shared busy flag keeps a load and a download from
 * overlapping. StandaloneFtpProgram starts the app: it loads settings and the theme, refuses a
 * second instance, authenticates the edition and then runs MainForm. SupportPcInfo gathers PC
 * facts for a support report, and network discovery results are added later through SetDiscovery.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.DirectoryServices.AccountManagement;
using System.Management;
using System.IO.Compression;
using System.ServiceProcess;
using System.Web;
using System.Web.Script.Serialization;

namespace PrinterSetup
{
    // ---------- 드라이버 ZIP 원본 다운로드 창 ----------
    internal class SourceZipForm : Form
    {
        private TextBox search;
        private ComboBox brand;
        private ListView list;
        private Label status;
        private Button download;
        private Button retry;
        /// <summary>
        /// Holds the complete loaded list; Fill only shows a filtered view of it, and a successful
        /// load replaces it whole.
        /// </summary>
        private List<SourceZip> files = new List<SourceZip>();
        /// <summary>
        /// Set on the UI thread when a load or download starts and cleared inside the UI callback,
        /// so Fill, LoadFiles and Download can read it without locking.
        /// </summary>
        private bool busy;

        public SourceZipForm()
        {
            Text = "드라이버 ZIP 목록 · 다운로드";
            ClientSize = new Size(820, 560);
            MinimumSize = new Size(836, 599);
            StartPosition = FormStartPosition.CenterParent;
            Font = Theme.F(9.5f);
            BackColor = Color.White;

            Controls.Add(new Label { Text = "검색", AutoSize = true, Location = new Point(14, 18) });
            search = new TextBox { Location = new Point(60, 14), Width = 430 };
            search.TextChanged += delegate { Fill(); };
            Controls.Add(search);

            brand = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(502, 14), Width = 170 };
            brand.Items.Add("전체 브랜드");
            brand.SelectedIndex = 0;
            brand.SelectedIndexChanged += delegate { Fill(); };
            Controls.Add(brand);
            retry = Theme.Secondary("새로고침", 684, 12, 122, 30);
            retry.Click += delegate { LoadFiles(); };
            Controls.Add(retry);

            list = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false,
                Location = new Point(14, 54),
                Size = new Size(792, 440),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            list.Columns.Add("브랜드", 115);
            list.Columns.Add("ZIP 파일 이름", 390);
            list.Columns.Add("NAS 폴더", 260);
            list.DoubleClick += delegate { Download(); };
            Controls.Add(list);

            status = new Label
            {
                Text = "원본 ZIP 목록을 불러오는 중...",
                Location = new Point(14, 505),
                Size = new Size(790, 20),
                AutoEllipsis = true,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = Theme.Muted
            };
            Controls.Add(status);

            download = Theme.Primary("선택한 ZIP 다운로드", 474, 528, 192, 30);
            download.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            download.Click += delegate { Download(); };
            Controls.Add(download);
            Button close = Theme.Secondary("닫기", 676, 528, 130, 30);
            close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            close.Click += delegate { Close(); };
            Controls.Add(close);
            // Loading waits for the Load event so the window handle exists before the worker's
            // BeginInvoke callbacks run.
            Load += delegate { LoadFiles(); };
        }

        /// <summary>
        /// Runs the action later on the UI thread; if the form was closed while a worker ran,
        /// BeginInvoke throws InvalidOperationException and the update is dropped.
        /// </summary>
        private void UI(Action action)
        {
            if (IsDisposed) return;
            try { BeginInvoke(action); } catch (InvalidOperationException) { }
        }

        private void Fill()
        {
            // Change events can fire during construction before the list exists, so this early
            // call must do nothing.
            if (list == null) return;
            // Index 0 is the "all brands" entry, so it becomes a null brand filter.
            string selected = brand.SelectedIndex > 0 ? brand.SelectedItem.ToString() : null;
            list.BeginUpdate();
            list.Items.Clear();
            foreach (SourceZip file in files.Where(x => SourceZipStore.Matches(x, search.Text, selected)))
            {
                ListViewItem item = new ListViewItem(new[] { file.Brand, file.Name, file.Path });
                item.Tag = file;
                list.Items.Add(item);
            }
            list.EndUpdate();
            // While busy, the loading or progress message is left in place; otherwise it shows
            // counts, e.g. 3 matches of 10 gives "3개 / 전체 10개".
            if (!busy) status.Text = list.Items.Count + "개 / 전체 " + files.Count + "개 · NAS 원본 ZIP 파일";
            download.Enabled = !busy && list.Items.Count > 0;
        }

        /// <summary>
        /// Empties the view, runs SourceZipStore.Load off the UI thread, then rebuilds the brand
        /// choices from the result and refills the list.
        /// </summary>
        private void LoadFiles()
        {
            // A second click during a load or download is ignored rather than queued.
            if (busy) return;
            busy = true;
            retry.Enabled = download.Enabled = false;
            files.Clear();
            Fill();
            status.Text = "NAS 원본 ZIP 목록을 불러오는 중 · 잠시만 기다려 주세요.";
            Thread worker = new Thread(delegate()
            {
                List<SourceZip> loaded = null;
                string error = null;
                try
                {
                    loaded = SourceZipStore.Load();
                }
                catch (Exception ex)
                {
                    // Only the message survives; on failure files stays empty and the brand box
                    // keeps its old entries.
                    error = ex.Message;
                }
                UI(delegate()
                {
                    // Cleared before Fill runs so Fill writes the count status and re-enables
                    // download.
                    busy = false;
                    retry.Enabled = true;
                    if (error != null)
                    {
                        status.Text = error;
                        status.ForeColor = Theme.Bad;
                        return;
                    }
                    files = loaded;
                    brand.Items.Clear();
                    brand.Items.Add("전체 브랜드");
                    // Brands appear once each, in the order they first occur in the loaded list.
                    foreach (string item in files.Select(x => x.Brand).Distinct()) brand.Items.Add(item);
                    brand.SelectedIndex = 0;
                    status.ForeColor = Theme.Muted;
                    Fill();
                });
            });
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Asks for a save path on the UI thread, then copies the file in the background while
        /// showing progress in the status label.
        /// </summary>
        private void Download()
        {
            if (busy) return;
            if (list.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "다운로드할 ZIP 파일을 선택해 주세요.", "안내");
                return;
            }
            // Tag was set to the SourceZip in Fill, so the cast matches the row's data.
            SourceZip file = (SourceZip)list.SelectedItems[0].Tag;
            string target;
            using (SaveFileDialog dialog = new SaveFileDialog
            {
                FileName = file.Name,
                Filter = "ZIP 파일 (*.zip)|*.zip",
                OverwritePrompt = true
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                target = dialog.FileName;
            }
            busy = true;
            download.Enabled = retry.Enabled = false;
            status.Text = "다운로드 준비 중...";
            Thread worker = new Thread(delegate()
            {
                string error = null;
                try
                {
                    Downloader.DownloadFile(file.Server, file.Path, target, delegate(long done, long total)
                    {
                        UI(delegate()
                        {
                            // With a known size, e.g. 5 MB done of 20 MB gives 25%, capped at 100;
                            // with size 0 it shows megabytes, e.g. 3145728 bytes gives "3.0MB".
                            status.Text = total > 0
                                ? "다운로드 중 · " + Math.Min(100, done * 100 / total) + "%"
                                : "다운로드 중 · " + (done / 1048576.0).ToString("0.0") + "MB";
                        });
                    });
                }
                catch (Exception exception)
                {
                    error = exception.Message;
                    // Removes a leftover file named target plus ".part" if one exists; errors
                    // during removal are ignored so the original error is the one reported.
                    try { if (File.Exists(target + ".part")) File.Delete(target + ".part"); } catch { }
                }
                UI(delegate()
                {
                    busy = false;
                    retry.Enabled = true;
                    // Download is re-enabled only when rows are still listed.
                    download.Enabled = list.Items.Count > 0;
                    status.ForeColor = error == null ? Theme.Ok : Theme.Bad;
                    status.Text = error == null ? "다운로드 완료 · " + target : "다운로드 실패 · " + error;
                });
            });
            worker.IsBackground = true;
            worker.Start();
        }
    }

    internal static class StandaloneFtpProgram
    {
        [STAThread]
        private static void Main()
        {
            // Settings overrides and Theme.Init run before any form is built, since the forms take
            // their fonts and colours from Theme.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Settings.LoadOverrides(AppDomain.CurrentDomain.BaseDirectory);
            Theme.Init();
            // A null lease means another instance holds this named lease, so the user is told and
            // the process exits.
            using (SetupLease duplicate = SetupLease.TryEnter(@"Local\MELTATRASolution.Ftp"))
            {
                if (duplicate == null)
                {
                    MessageBox.Show("MELTATRA FTP 프로그램이 이미 실행 중이에요.");
                    return;
                }
                using (EditionSession edition = EditionAccess.Authenticate())
                {
                    // A null session ends the program without showing the main form.
                    if (edition == null) return;
                    using (MainForm form = new MainForm(true))
                    {
                        // The session is tied to the form before the message loop starts, and both
                        // are disposed once the form closes.
                        edition.Attach(form);
                        Application.Run(form);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A snapshot of PC details for a support report; Titles and Values are parallel six-item
    /// arrays matched by index.
    /// </summary>
    internal class SupportPcInfo
    {
        public string CheckedAt;
        public static readonly string[] Titles = { "확인시각", "PC 이름", "컴퓨터 IP주소", "운영체제 OS", "기본프린터", "네트워크 검색된 프린터 정보" };
        public string PcName, IpAddresses, Os, DefaultPrinter, NetworkPrinters;
        public List<DeviceInfo> Devices = new List<DeviceInfo>();
        public string SearchRange = "", SearchError = "";
        /// <summary>
        /// Built fresh on each read, in the same order as Titles.
        /// </summary>
        public string[] Values { get { return new[] { CheckedAt, PcName, IpAddresses, Os, DefaultPrinter, NetworkPrinters }; } }
        /// <summary>
        /// Writes numbered "N. title : value" lines, with "확인하지 못함" for any null value.
        /// </summary>
        public string Report()
        {
            StringBuilder sb = new StringBuilder();
            string[] values = Values;
            for (int i = 0; i < Titles.Length; i++)
            {
                sb.Append((i + 1) + ". " + Titles[i] + " : ");
                // The sixth item, network printers, spans several lines, so its text starts below
                // the title.
                if (i == 5) sb.AppendLine();
                sb.AppendLine(values[i] ?? "확인하지 못함");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Stores discovery results, null devices becoming an empty list, and rewrites
        /// NetworkPrinters and CheckedAt from them.
        /// </summary>
        public void SetDiscovery(List<DeviceInfo> devices, string range, string error)
        {
            Devices = devices ?? new List<DeviceInfo>();
            SearchRange = range;
            SearchError = error ?? "";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("검색 대역: " + range);
            // An error takes precedence over the device list; an empty list without error gets its
            // own message.
            if (SearchError.Length > 0) sb.Append("검색 실패: " + SearchError);
            else if (Devices.Count == 0) sb.Append("네트워크에서 검색된 프린터 없음");
            else
            {
                sb.AppendLine("검색된 복합기: " + Devices.Count + "대");
                for (int i = 0; i < Devices.Count; i++)
                {
                    // Entries are separated by a blank line, e.g. "[01] name", "IP주소: ip", blank,
                    // "[02] …", with no trailing line break after the last.
                    if (i > 0) sb.AppendLine();
                    sb.AppendLine("[" + (i + 1).ToString("00") + "] " + Devices[i].Display);
                    sb.Append("IP주소: " + Devices[i].Ip);
                    if (i < Devices.Count - 1) sb.AppendLine();
                }
            }
            NetworkPrinters = sb.ToString();
            CheckedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
        private static ManagementObjectSearcher Query(string text)
        {
            // WMI queries stop after eight seconds rather than blocking the caller.
            return new ManagementObjectSearcher(text) { Options = { Timeout = TimeSpan.FromSeconds(8) } };
        }
        /// <summary>
        /// Gathers the quick facts, each in its own try so one failure leaves only that field with
        /// a fallback message.
        /// </summary>
        public static SupportPcInfo Collect()
        {
            SupportPcInfo info = new SupportPcInfo { PcName = Environment.MachineName };
            try
            {
                List<string> ips = Snmp.LocalAddresses();
                info.IpAddresses = ips.Count == 0 ? "IPv4 주소 없음" : string.Join(", ", ips.ToArray());
            }
            catch { info.IpAddresses = "IP주소 조회 실패"; }
            // Fallback from Environment used when the WMI query fails or returns no rows.
            info.Os = "Windows · " + (Environment.Is64BitOperatingSystem ? "64비트" : "32비트") + " · " + Environment.OSVersion.Version;
            try
            {
                using (ManagementObjectSearcher os = Query("SELECT Caption, Version, OSArchitecture FROM Win32_OperatingSystem"))
                using (ManagementObjectCollection items = os.Get())
                    foreach (ManagementObject item in items)
                        using (item)
                        {
                            info.Os = Convert.ToString(item["Caption"]) + " · " + Convert.ToString(item["OSArchitecture"]) + "\r\n버전 " + Convert.ToString(item["Version"]);
                            // Only the first operating system row is used.
                            break;
                        }
            }
            catch { }
            try
            {
                string defaultPrinter = Native.GetDefault();
                info.DefaultPrinter = string.IsNullOrWhiteSpace(defaultPrinter) ? "설정된 기본프린터 없음" : defaultPrinter;
            }
            catch { info.DefaultPrinter = "기본프린터 조회 실패"; }
            // Placeholder until SetDiscovery supplies the network search results.
            info.NetworkPrinters = "복합기 검색 중 · 잠시만 기다려 주세요.";
            info.CheckedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return info;
        }
    }
}
