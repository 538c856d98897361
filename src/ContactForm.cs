/*
 * Shows a read-only snapshot of one contact in a dialog whose sizes all pass through S, so the
 * layout follows the dpi given to the constructor. The constructor decodes the optional photo once
 * and builds three docked areas. The header is drawn by PaintHeader as a photo or initials circle
 * beside the name block. The body is a rich text box that Fill writes in a single pass. The footer
 * holds a close button and, when allowed, a second button that sets OpenInOutlookRequested before
 * closing. Dispose releases the decoded photo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace EtikettenDruck
{
    // Read-only preview of a contact's details, shown from a snapshot
    // gathered beforehand.
    internal sealed class ContactForm : Form
    {
        private readonly ContactDetails details;
        /// <summary>
        /// Ratio of the target dpi to 96, used by S; at 144 dpi it is 1.5.
        /// </summary>
        private readonly float scale;
        /// <summary>
        /// Decoded copy of the photo bytes, or null when there were none or decoding failed;
        /// PaintHeader draws initials instead when it is null.
        /// </summary>
        private readonly Image photo;

        /// <summary>
        /// Set only by the secondary footer button just before it closes the form, so it can be
        /// read after the form is gone.
        /// </summary>
        public bool OpenInOutlookRequested { get; private set; }

        public ContactForm(ContactDetails details, float dpi, bool canOpenInOutlook)
        {
            this.details = details;
            scale = dpi / 96f;

            if (details.Photo != null) {
                try {
                    // Image.FromStream needs its stream for the image's lifetime, so the image is
                    // copied into a standalone Bitmap before stream and original are disposed; any
                    // decoding error leaves photo null and the header falls back to initials.
                    using (var stream = new MemoryStream(details.Photo))
                    using (var original = Image.FromStream(stream))
                        photo = new Bitmap(original);
                } catch { photo = null; }
            }

            Text = details.Name.Length > 0 ? "Kontakt – " + details.Name : "Kontakt";
            Font = Theme.Regular(9f);
            BackColor = Theme.Surface;
            ForeColor = Theme.Text;
            // All sizes are already scaled by hand through S, so automatic form scaling is
            // switched off.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(S(600), S(700));
            MinimumSize = new Size(S(440), S(380));
            var icon = Theme.AppIcon();
            if (icon != null) Icon = icon;

            Panel header = new Panel {
                Dock = DockStyle.Top,
                Height = S(104),
            };
            header.Paint += PaintHeader;
            // Name and subtitle are laid out from the panel width, so any resize needs a full
            // repaint.
            header.Resize += delegate { header.Invalidate(); };

            // textFont is a field initializer, and initializers run before the constructor body,
            // so it is already set here.
            RichTextBox body = new RichTextBox {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                DetectUrls = false,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                TabStop = false,
                Font = textFont,
            };
            body.BackColor = Theme.Surface;
            // Wrapping the box in a padded panel insets the text from the form edges.
            Panel bodyPanel = new Panel {
                Dock = DockStyle.Fill,
                Padding = new Padding(S(22), S(14), S(6), S(6)),
            };
            bodyPanel.Controls.Add(body);

            Panel footer = new Panel {
                Dock = DockStyle.Bottom,
                Height = S(60),
                BackColor = Theme.Window,
            };
            // Draws a one-pixel separator along the footer's top edge.
            footer.Paint += delegate(object sender, PaintEventArgs e) {
                using (Pen line = new Pen(Theme.Border))
                    e.Graphics.DrawLine(line, 0, 0, footer.Width, 0);
            };

            FlatButton close = new FlatButton("Schließen", ButtonKind.Primary, dpi) {
                AutoSize = false,
                Size = new Size(S(120), S(34)),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                DialogResult = DialogResult.Cancel,
            };
            // Placed relative to the footer's current width; the right anchor then keeps that
            // S(18) right gap as the footer is docked and resized.
            close.Location = new Point(footer.Width - close.Width - S(18), S(13));
            footer.Controls.Add(close);

            if (canOpenInOutlook) {
                FlatButton open = new FlatButton("In Outlook öffnen …", ButtonKind.Secondary, dpi) {
                    AutoSize = false,
                    Size = new Size(S(160), S(34)),
                    Location = new Point(S(18), S(13)),
                };
                // When the form is shown modally, Close gives the same Cancel result as the close
                // button, so the flag is what tells the two apart.
                open.Click += delegate { OpenInOutlookRequested = true; Close(); };
                ToolTip tip = new ToolTip();
                tip.SetToolTip(open,
                    "Öffnet den Kontakt in Outlook, z. B. um die Adresse zu korrigieren.\n" +
                    "Danach im Hauptfenster auf „Neu laden“ klicken, damit die Änderung übernommen wird.");
                footer.Controls.Add(open);
            }

            // Docking is laid out starting from the last-added control, so header and footer claim
            // their edges first and the fill panel, added first, gets the space left between them.
            Controls.Add(bodyPanel);
            Controls.Add(footer);
            Controls.Add(header);
            // Enter and Escape both close through the same button.
            AcceptButton = close;
            CancelButton = close;

            // Fill relies on S and the font fields, so it runs once scale and the controls are in
            // place.
            Fill(body);
        }

        /// <summary>
        /// Converts a 96-dpi pixel value to the target dpi, rounded to the nearest pixel: at 120
        /// dpi S(600) is 750.
        /// </summary>
        private int S(int value) { return (int)Math.Round(value * scale); }

        // ─── header: photo circle + name block ──────────────────────────────

        private void PaintHeader(object sender, PaintEventArgs e)
        {
            Control header = (Control)sender;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            int size = S(68);
            int margin = S(22);
            // Centers the circle vertically: at 96 dpi the header is 104 high and the circle 68,
            // so top is 18.
            int top = (header.Height - size) / 2;
            Rectangle circle = new Rectangle(margin, top, size, size);

            using (GraphicsPath path = new GraphicsPath()) {
                path.AddEllipse(circle);
                if (photo != null) {
                    // Crops the largest centered square from the photo so it is not stretched: a
                    // 300×200 photo gives side 200 and a source square starting at (50, 0).
                    int side = Math.Min(photo.Width, photo.Height);
                    Rectangle source = new Rectangle((photo.Width - side) / 2, (photo.Height - side) / 2, side, side);
                    // Restore drops the ellipse clip again, so the ring, the name and the bottom
                    // line drawn afterwards are not cut off.
                    GraphicsState saved = g.Save();
                    g.SetClip(path);
                    g.DrawImage(photo, circle, source, GraphicsUnit.Pixel);
                    g.Restore(saved);
                    using (Pen ring = new Pen(Theme.Border)) g.DrawEllipse(ring, circle);
                } else {
                    using (SolidBrush fill = new SolidBrush(Theme.Selection)) {
                        g.FillPath(fill, path);
                    }
                    using (SolidBrush glyph = new SolidBrush(Theme.Accent))
                    using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                        // The initials are centered both ways in the circle, with the rectangle
                        // moved down one pixel.
                        g.DrawString(Initials(details.Name), initialsFont, glyph,
                            new RectangleF(circle.X, circle.Y + 1, circle.Width, circle.Height), format);
                    }
                }
            }

            int textLeft = margin + size + S(16);
            // Kept at 10 or more so a very narrow header still yields a positive rectangle.
            int textWidth = Math.Max(10, header.Width - textLeft - S(16));
            bool hasSubtitle = details.Subtitle.Length > 0;

            using (SolidBrush name = new SolidBrush(Theme.Text))
            using (SolidBrush sub = new SolidBrush(Theme.Muted))
            using (StringFormat format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap }) {
                float nameHeight = nameFont.GetHeight(g);
                float subHeight = subFont.GetHeight(g);
                // The name block is centered as a whole. Its height includes the subtitle line and
                // its S(2) gap only when a subtitle exists; otherwise the name alone is centered.
                float blockHeight = nameHeight + (hasSubtitle ? subHeight + S(2) : 0);
                float y = (header.Height - blockHeight) / 2f;
                // NoWrap with ellipsis trimming keeps a long name on one line, cut at textWidth.
                g.DrawString(details.Name, nameFont, name, new RectangleF(textLeft - S(2), y, textWidth, nameHeight + 2), format);
                if (hasSubtitle)
                    g.DrawString(details.Subtitle, subFont, sub, new RectangleF(textLeft, y + nameHeight + S(2), textWidth, subHeight + 2), format);
            }

            using (Pen line = new Pen(Theme.Border))
                g.DrawLine(line, 0, header.Height - 1, header.Width, header.Height - 1);
        }

        private static string Initials(string name)
        {
            // Splits on spaces and name punctuation and keeps only words starting with a letter,
            // then joins the first letter of the first and last kept word. For example, "x. Ab-Cd
            // Ef" keeps x, Ab, Cd and Ef and returns "XE". A single word yields one letter, and no
            // letter-led word yields "?".
            string[] words = (name ?? "").Split(new[] { ' ', ',', '.', '-' }, StringSplitOptions.RemoveEmptyEntries);
            words = words.Where(w => char.IsLetter(w[0])).ToArray();
            if (words.Length == 0) return "?";
            string first = words[0].Substring(0, 1);
            string last = words.Length > 1 ? words[words.Length - 1].Substring(0, 1) : "";
            return (first + last).ToUpper();
        }

        // ─── body ────────────────────────────────────────────────────────────

        private readonly Font nameFont = Theme.Semibold(15);
        private readonly Font subFont = Theme.Regular(9.5f);
        private readonly Font initialsFont = Theme.Semibold(18);
        private readonly Font sectionFont = Theme.Semibold(10);
        private readonly Font textFont = Theme.Regular(9.5f);

        private void Fill(RichTextBox box)
        {
            // A single tab stop at S(180) forms the value column. A hanging indent of the same
            // width makes wrapped lines of a row continue under the value, not under the label.
            int tab = S(180);
            Action<string, Font, Color> add = delegate(string value, Font font, Color color) {
                // Collapsing the selection at the end makes the font and color apply to the text
                // appended next.
                box.SelectionStart = box.TextLength;
                box.SelectionLength = 0;
                box.SelectionFont = font;
                box.SelectionColor = color;
                box.AppendText(value);
            };
            // Sets tab stop and indent for the paragraph about to start at the end of the text.
            // Hint, titles and notes use it switched off so they start flush left.
            Action<bool> rows = delegate(bool enabled) {
                box.SelectionStart = box.TextLength;
                box.SelectionLength = 0;
                box.SelectionTabs = new[] { tab };
                box.SelectionHangingIndent = enabled ? tab : 0;
            };

            if (details.Hint.Length > 0) {
                rows(false);
                add(details.Hint + "\n\n", textFont, Theme.Muted);
            }
            foreach (DetailSection section in details.Sections) {
                rows(false);
                add(section.Title + "\n", sectionFont, Theme.Accent);
                rows(true);
                foreach (KeyValuePair<string, string> row in section.Rows) {
                    // Line breaks of any style are normalized, each line is trimmed and blank
                    // lines are dropped. A value that is only whitespace produces no row.
                    // "A\r\n\r\n B" becomes A and B: the label is printed once, and B follows on
                    // its own line after a tab, in the value column.
                    string[] values = row.Value.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n')
                                              .Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
                    if (values.Length == 0) continue;
                    add(row.Key, textFont, Theme.Muted);
                    add("\t" + values[0] + "\n", textFont, Theme.Text);
                    for (int i = 1; i < values.Length; i++)
                        add("\t" + values[i] + "\n", textFont, Theme.Text);
                }
                // A blank line separates each section from the next.
                add("\n", textFont, Theme.Text);
            }
            // Notes appear only when they contain non-whitespace text, as their own section
            // without the tab layout.
            if (details.Notes.Trim().Length > 0) {
                rows(false);
                add("Notizen\n", sectionFont, Theme.Accent);
                add(details.Notes.Trim().Replace("\r\n", "\n") + "\n", textFont, Theme.Text);
            }
            // No earlier step appended anything, so a placeholder line stands in for an empty
            // body.
            if (box.TextLength == 0)
                add("Zu diesem Kontakt sind keine weiteren Angaben hinterlegt.", textFont, Theme.Muted);

            // Puts the caret back at the start so the box is shown from the top.
            box.SelectionStart = 0;
            box.SelectionLength = 0;
        }

        protected override void Dispose(bool disposing)
        {
            // Only the decoded photo is released here; the base call takes care of the form
            // itself.
            if (disposing && photo != null) photo.Dispose();
            base.Dispose(disposing);
        }
    }
}
