using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EtikettenDruck
{
    // One numbered step of the main window: a white panel with its number, title and subtitle at
    // the top and the content below them.
    internal sealed class Card : Panel
    {
        private readonly int number;
        private readonly string title;
        private readonly string subtitle;
        private readonly float scale;
        private readonly Font titleFont = Theme.Semibold(11.5f);
        private readonly Font numberFont = Theme.Semibold(9.5f);
        private readonly Font subtitleFont = Theme.Regular(8.5f);

        public Card(int number, string title, string subtitle, float dpi)
        {
            this.number = number;
            this.title = title;
            this.subtitle = subtitle ?? "";
            scale = dpi / 96f;
            Dock = DockStyle.Fill;
            BackColor = Theme.Surface;
            // The top padding keeps content docked to Fill below the heading.
            Padding = new Padding(S(14), S(54), S(14), S(12));
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        private int S(int value) { return (int)Math.Round(value * scale); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle circle = new Rectangle(S(14), S(14), S(26), S(26));
            using (SolidBrush fill = new SolidBrush(Theme.Accent)) g.FillEllipse(fill, circle);
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(number.ToString(), numberFont, Brushes.White, circle, center);
            int left = circle.Right + S(10);
            if (subtitle.Length == 0)
            {
                TextRenderer.DrawText(g, title, titleFont, new Rectangle(left, circle.Top, Width - left - S(10), circle.Height),
                    Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            }
            else
            {
                // The subtitle stands right of the title on the same line.
                Size size = TextRenderer.MeasureText(g, title, titleFont);
                Rectangle line = new Rectangle(left, circle.Top, Width - left - S(10), circle.Height);
                TextRenderer.DrawText(g, title, titleFont, line, Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                line = new Rectangle(left + size.Width + S(4), circle.Top + S(1), Math.Max(0, line.Right - left - size.Width - S(4)), circle.Height);
                TextRenderer.DrawText(g, subtitle, subtitleFont, line, Theme.Muted,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            }
            using (Pen border = new Pen(Theme.Border)) g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }
    }
}
