/*
 * Builds a fixed-size, non-maximizable window with a title and two buttons, each of which opens
 * another staff dialog modally over this form.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PrinterSetup
{
    // Staff tools (staff edition only): the scan driver catalog builder and the NAS source ZIP list.
    internal class AdminForm : Form
    {
        public AdminForm()
        {
            Text = "관리자 도구";
            ClientSize = new Size(420, 214);
            Font = Theme.F(9.5f);
            BackColor = Theme.Card;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(Theme.MakeLabel("관리자 도구", 24, 20, Theme.F(14f, FontStyle.Bold), Theme.Text));

            Button catalog = Theme.Primary("스캔 드라이버 목록 만들기", 24, 64, 372, 44);
            // Asks for a folder first, and cancelling stops there; otherwise ScannerCatalogDialog
            // receives the chosen path and is disposed once it closes.
            catalog.Click += delegate
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "스캔 드라이버 설치 파일이 있는 폴더를 선택하세요." })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    using (ScannerCatalogDialog builder = new ScannerCatalogDialog(dialog.SelectedPath)) builder.ShowDialog(this);
                }
            };
            Controls.Add(catalog);

            Button zips = Theme.Secondary("드라이버 ZIP 원본 목록 · 다운로드", 24, 120, 372, 44);
            // SourceZipForm takes no input and is disposed when its modal session ends.
            zips.Click += delegate
            {
                using (SourceZipForm form = new SourceZipForm()) form.ShowDialog(this);
            };
            Controls.Add(zips);
        }
    }
}
