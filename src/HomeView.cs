/*
 * Builds the home screen from fixed pixel positions: a banner across the top, a two-by-two grid of
 * tiles that each hand off to a screen on the shell form, and a badge strip at the bottom.
 * HeroPanel and TrustStrip paint themselves entirely from Theme colors, fonts and images and from
 * Settings text, so changing those values changes what they draw. The layout assumes an area 1000
 * pixels wide.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrinterSetup {
    class HomeView : UserControl {
        public HomeView(MainForm shell) {
            // Double buffering, with all painting done in WM_PAINT, reduces flicker when the child
            // controls redraw.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = Theme.Bg;
            Font = Theme.F(9.5f);

            var hero = new HeroPanel();
            hero.Location = new Point(0, 0);
            hero.Size = new Size(1000, 214);
            Controls.Add(hero);

            // Tiles are 464 by 152 pixels. Columns at x 28 and 508 leave a 16-pixel gutter, and
            // rows at y 226 and 390 leave 12 pixels between them.
            var install = AddTile("\uE749", "Printer Setup", "프린터 설치",
                "사무실 네트워크의 복합기/프린터를\r\n자동으로 검색하고 드라이버를 설치합니다.",
                28, 226, (s, e) => shell.OpenInstall());
            install.Highlight = true; install.Watermark = "\uE749";
            var scan = AddTile("\uE8FE", "Scan Setup", "스캔 설치",
                "SMB · FTP · BOX · E-MAIL 중 원하는 방식으로\r\n복합기 스캔을 바로 설정합니다.",
                508, 226, (s, e) => shell.OpenScan());
            scan.IconBg = Color.FromArgb(222, 236, 255); scan.IconFg = Theme.Navy; scan.Watermark = "\uE8A5";
            var fix = AddTile("\uE90F", "Troubleshooting", "프린터 관리 · 문제 해결",
                "설치된 프린터 확인, 삭제, 테스트 페이지 인쇄,\r\n기본 프린터 설정 등 문제를 해결합니다.",
                28, 390, (s, e) => shell.OpenFix());
            fix.IconBg = Color.FromArgb(255, 234, 216); fix.IconFg = Color.FromArgb(45, 45, 45); fix.Watermark = "\uE713";
            var support = AddTile("\uE95B", "Customer Support", "고객센터",
                "전화 " + Settings.Phone + "  ·  원격 상담\r\n문제가 생기면 언제든 바로 도와드립니다.",
                508, 390, (s, e) => shell.OpenSupport());
            support.IconBg = Color.FromArgb(220, 245, 232); support.IconFg = Color.FromArgb(45, 45, 45); support.Watermark = "\uE95B";

            var strip = new TrustStrip();
            strip.Location = new Point(0, 548);
            strip.Size = new Size(1000, 38);
            Controls.Add(strip);
        }

        /// <summary>
        /// Adds a tile at a fixed size and wires its Click event to the given handler; the tile is
        /// returned so the caller can apply extra styling.
        /// </summary>
        Tile AddTile(string glyph, string en, string title, string desc, int x, int y, EventHandler onClick) {
            var t = new Tile();
            t.Glyph = glyph; t.EnLabel = en; t.Title = title; t.Desc = desc;
            t.Location = new Point(x, y);
            t.Size = new Size(464, 152);
            t.Click += onClick;
            Controls.Add(t);
            return t;
        }
    }

    // Opening banner: gradient background with blue rings, the product badge at the right edge,
    // title text and up to three feature badges on the left.
    class HeroPanel : Control {
        /// <summary>
        /// ResizeRedraw repaints the whole banner on resize because the rings and the badge are
        /// placed relative to the current width.
        /// </summary>
        public HeroPanel() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            var r = ClientRectangle;
            // Skipping an empty client area avoids building gradient brushes from a zero-sized
            // rectangle, which throws.
            if (r.Width <= 0 || r.Height <= 0) return;
            var c1 = Color.FromArgb(251, 253, 255);
            var c2 = Color.FromArgb(227, 238, 254);
            using (var gb = new System.Drawing.Drawing2D.LinearGradientBrush(r, c1, c2, System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                g.FillRectangle(gb, r);
            // The filled circle and both rings sit relative to the right edge with negative top
            // offsets, so the top of the banner clips them.
            using (var b = new SolidBrush(Color.FromArgb(36, Theme.Accent)))
                g.FillEllipse(b, new Rectangle(r.Width - 352, -164, 430, 430));
            using (var pen = new Pen(Color.FromArgb(72, 0xB8, 0xD0, 0xF5), 1.5f)) {
                g.DrawEllipse(pen, new Rectangle(r.Width - 430, -208, 520, 520));
                g.DrawEllipse(pen, new Rectangle(r.Width - 390, -184, 468, 468));
            }
            // The bottom 34 pixels fade from transparent to the page background so the banner
            // blends into the tiles below.
            using (var fade = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, r.Height - 34, r.Width, 34), Color.FromArgb(0, Theme.Bg), Theme.Bg,
                System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                g.FillRectangle(fade, new Rectangle(0, r.Height - 34, r.Width, 34));
            // The badge card is 244 pixels wide and ends 34 pixels from the right edge; at the
            // 214-pixel banner height it is 196 pixels tall.
            var badge = new Rectangle(r.Width - 278, 8, 244, r.Height - 18);
            // A faint shadow path offset by 2 and 4 pixels is filled first, so the white card
            // drawn next covers all of it except the lower-right edge.
            using (var sh = Theme.Round(new Rectangle(badge.X + 2, badge.Y + 4, badge.Width, badge.Height), 18))
            using (var b = new SolidBrush(Color.FromArgb(16, Theme.Navy)))
                g.FillPath(b, sh);
            using (var path = Theme.Round(badge, 18))
            using (var pen = new Pen(Color.FromArgb(218, 230, 248))) {
                g.FillPath(Brushes.White, path);
                g.DrawPath(pen, path);
            }
            // The image is scaled to the badge height less 10 while keeping its aspect ratio. A
            // 300 by 400 image gives hh 186 and hw 139, placed 12 pixels in from the badge's right
            // edge.
            if (Theme.Hero != null) {
                int hh = badge.Height - 10;
                int hw = Theme.Hero.Width * hh / Theme.Hero.Height;
                g.DrawImage(Theme.Hero, new Rectangle(badge.Right - hw - 12, badge.Top + 5, hw, hh));
            }
            using (var f = Theme.F(8.5f, FontStyle.Bold))
                TextRenderer.DrawText(g, "SINDOH", f, new Point(badge.Left + 17, badge.Top + 31), Theme.Brand, TextFormatFlags.NoPadding);
            using (var f = Theme.F(19f, FontStyle.Bold))
                TextRenderer.DrawText(g, "D450", f, new Point(badge.Left + 14, badge.Top + 51), Theme.Navy, TextFormatFlags.NoPadding);
            var noPad = TextFormatFlags.NoPadding;
            using (var f = Theme.F(9.5f))
                TextRenderer.DrawText(g, Spaced(Settings.HeroKicker), f, new Point(42, 22), Theme.Brand, noPad);
            // The title is drawn in two colors: the first part is measured with the same flags, so
            // the second part starts exactly where the first ends.
            using (var f = Theme.F(24f, FontStyle.Bold)) {
                TextRenderer.DrawText(g, Settings.HeroTitle, f, new Point(38, 44), Theme.Text, noPad);
                var w = TextRenderer.MeasureText(g, Settings.HeroTitle, f, new Size(1000, 100), noPad);
                TextRenderer.DrawText(g, Settings.HeroTitleBlue, f, new Point(38 + w.Width, 44), Theme.Brand, noPad);
            }
            using (var f = Theme.F(11f))
                TextRenderer.DrawText(g, Settings.HeroSub, f, new Point(42, 98), Color.FromArgb(70, 76, 86), noPad);
            int bx = 42;
            using (var icon = new Font("Segoe MDL2 Assets", 13f))
            using (var f = Theme.F(10f))
            using (var ring = new Pen(Color.FromArgb(200, 220, 248), 1.4f))
                for (int i = 0; i < Settings.HeroBadges.Length && i < 3; i++) {
                    var cir = new Rectangle(bx, 140, 40, 40);
                    g.FillEllipse(Brushes.White, cir);
                    g.DrawEllipse(ring, cir);
                    TextRenderer.DrawText(g, BadgeGlyphs[i], icon, cir, Theme.Brand, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, Settings.HeroBadges[i], f, new Point(bx + 50, 150), Theme.Text, noPad);
                    bx += 50 + TextRenderer.MeasureText(Settings.HeroBadges[i], f).Width + 30;
                }
        }

        static readonly string[] BadgeGlyphs = { "\uEA18", "\uE713", "\uE945" };
        /// <summary>
        /// Puts a space between every character, then shrinks triple spaces to two so gaps between
        /// words stay wider than gaps between letters: "AB C" becomes "A B   C", then "A B  C".
        /// </summary>
        static string Spaced(string s) {
            return string.Join(" ", System.Linq.Enumerable.Select(s.ToCharArray(), ch => ch.ToString())).Replace("   ", "  ");
        }
    }

    class TrustStrip : Control {
        public TrustStrip() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = Theme.Bg;
        }

        /// <summary>
        /// Draws icon and label pairs starting at x 30, each advancing by 26 plus the label width
        /// plus 34, for as many pairs as both arrays allow. It then places the Theme.Sign image 34
        /// pixels tall, 24 pixels from the right edge, keeping its aspect ratio.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(Theme.Bg);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            int x = 30;
            using (var icons = new Font("Segoe MDL2 Assets", 12f))
            using (var f = Theme.F(9.5f))
                for (int i = 0; i < Settings.TrustBadges.Length && i < Glyphs.Length; i++) {
                    TextRenderer.DrawText(g, Glyphs[i], icons, new Point(x, 10), Color.FromArgb(70, 76, 86));
                    TextRenderer.DrawText(g, Settings.TrustBadges[i], f, new Point(x + 26, 10), Color.FromArgb(70, 76, 86));
                    x += 26 + TextRenderer.MeasureText(Settings.TrustBadges[i], f).Width + 34;
                }
            if (Theme.Sign != null) {
                int h = 34, w = Theme.Sign.Width * h / Theme.Sign.Height;
                g.DrawImage(Theme.Sign, new Rectangle(Width - w - 24, 2, w, h));
            }
        }

        static readonly string[] Glyphs = { "\uE930", "\uE7BF", "\uE90F" };
    }

}
