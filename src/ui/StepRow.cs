/*
 * Shows one step of a progress list as a round numbered badge, a bold title and a wrapping detail
 * label. The caller creates it with a position, places its labels on a parent with `AddTo`, and
 * then calls `Set` repeatedly to switch among the state constants.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PrinterSetup
{
    class StepRow
    {
        /// <summary>
        /// Only Ok, Fail and Busy get their own colour and symbol; Wait and Info both show the grey
        /// badge with the step number, and only Wait mutes the title.
        /// </summary>
        public const int Wait = 0, Busy = 1, Ok = 2, Fail = 3, Info = 4;

        private readonly Label icon;
        private readonly Label title;
        private readonly Label detail;
        private readonly string _no;
        private readonly string _defaultTitle;

        public StepRow(string no, string text, int x, int y)
        {
            icon = new Label { AutoSize = false, Size = new Size(34, 34), Location = new Point(x, y), TextAlign = ContentAlignment.MiddleCenter, Font = Theme.F(12, FontStyle.Bold), Text = no };
            _no = no;
            _defaultTitle = text;
            // The path is needed only to build the circular Region that clips the 34×34 badge.
            using (var g = new System.Drawing.Drawing2D.GraphicsPath())
            {
                g.AddEllipse(0, 0, 34, 34);
                icon.Region = new Region(g);
            }
            title = new Label { AutoSize = true, Location = new Point(x + 46, y + 6), Font = Theme.F(11.5f, FontStyle.Bold), BackColor = Theme.Card, Text = text };
            detail = new Label { AutoSize = false, Location = new Point(x + 46, y + 34), Size = new Size(410, 56), Font = Theme.F(9.5f), BackColor = Theme.Card };
        }

        /// <summary>
        /// Lets the caller give the detail label a height other than the default 56.
        /// </summary>
        public int DetailHeight { set { detail.Height = value; } }

        public void AddTo(Control parent)
        {
            parent.Controls.Add(icon);
            parent.Controls.Add(title);
            parent.Controls.Add(detail);
        }

        public void Set(int state, string text, string heading = null)
        {
            // Passing no heading restores the title given to the constructor.
            title.Text = heading ?? _defaultTitle;
            // Example: `Set(Fail, msg)` gives a red badge showing "!" and red detail text, while
            // `Set(Wait, msg)` gives a grey badge with the number and a muted title.
            Color c = state == Ok ? Theme.Ok : state == Fail ? Theme.Bad : state == Busy ? Theme.Brand : Color.FromArgb(170, 178, 189);
            icon.BackColor = c;
            icon.ForeColor = Color.White;
            icon.Text = state == Ok ? "✔" : state == Fail ? "!" : state == Busy ? "…" : _no;
            title.ForeColor = state == Wait ? Theme.Muted : Theme.Text;
            detail.ForeColor = state == Fail ? Theme.Bad : Theme.Muted;
            detail.Text = text;
        }
    }
}
