using System;
using System.Drawing;
using System.Windows.Forms;

namespace EtikettenDruck
{
    // The strip at the top of the main window: the program's title and at the right the licence
    // state, which opens the licence dialog when clicked.
    internal sealed class HeaderBar : Panel
    {
        private readonly float scale;
        private readonly Font titleFont = Theme.Semibold(15f);
        private readonly Font subFont = Theme.Regular(9.5f);
        private readonly Font licenseFont = Theme.Regular(9f);
        private readonly Font kundeFont = Theme.Semibold(9f);
        private string subTitle = "";
        private string licenseText = "";
        private string kunde = "";
        private Color licenseColor = Theme.Muted;
        private Rectangle licenseArea;

        public event Action LicenseClicked;

        public HeaderBar(float dpi)
        {
            scale = dpi / 96f;
            Dock = DockStyle.Top;
            Height = S(62);
            BackColor = Theme.Surface;
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        private int S(int value) { return (int)Math.Round(value * scale); }

        public string SubTitle
        {
            get { return subTitle; }
            set { subTitle = value ?? ""; Invalidate(); }
        }

        /// <summary>The licence text at the right; kunde may be empty.</summary>
        public void SetLicense(string text, string kunde, Color color)
        {
            licenseText = text ?? "";
            this.kunde = kunde ?? "";
            licenseColor = color;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            Size title = TextRenderer.MeasureText(g, "Etikettendruck", titleFont, Size.Empty, flags);
            TextRenderer.DrawText(g, "Etikettendruck", titleFont, new Rectangle(S(20), 0, title.Width, Height), Theme.Accent, flags);
            TextRenderer.DrawText(g, subTitle, subFont, new Rectangle(S(28) + title.Width, S(3), Math.Max(0, Width / 2), Height), Theme.Muted, flags);

            // The licence text is right-aligned, the customer's name in semibold after it.
            Size text = TextRenderer.MeasureText(g, licenseText, licenseFont, Size.Empty, flags);
            Size name = kunde.Length > 0 ? TextRenderer.MeasureText(g, kunde, kundeFont, Size.Empty, flags) : Size.Empty;
            int gap = kunde.Length > 0 ? S(5) : 0;
            int right = Width - S(20);
            int left = right - name.Width - gap - text.Width;
            TextRenderer.DrawText(g, licenseText, licenseFont, new Rectangle(left, 0, text.Width, Height), licenseColor, flags);
            if (kunde.Length > 0)
                TextRenderer.DrawText(g, kunde, kundeFont, new Rectangle(right - name.Width, 0, name.Width, Height), Theme.Text, flags);
            licenseArea = new Rectangle(left, (Height - text.Height) / 2 - S(4), right - left, text.Height + S(8));
            using (Pen line = new Pen(Theme.Border)) g.DrawLine(line, 0, Height - 1, Width, Height - 1);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Cursor = licenseArea.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button == MouseButtons.Left && licenseArea.Contains(e.Location) && LicenseClicked != null) LicenseClicked();
        }
    }
}
