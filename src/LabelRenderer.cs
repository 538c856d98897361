using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace EtikettenDruck
{
    // The text of a label and its drawing, shared by the printout and the preview.
    public static class LabelRenderer
    {
        /// <summary>
        /// Company (when printed and not the name itself), the name as it is written, then the
        /// address lines, without the country where it is not printed or is a home country.
        /// </summary>
        public static List<string> BuildLines(Contact contact, Settings settings)
        {
            List<string> lines = new List<string>();
            string name = (contact.FirstName + " " + contact.LastName).Trim();
            if (name.Length == 0) name = contact.FullName.Length > 0 ? contact.FullName : contact.Company;
            if (settings.PrintCompany && contact.Company.Length > 0 && contact.Company != name) lines.Add(contact.Company);
            if (name.Length > 0) lines.Add(name);
            Address address = contact.GetAddress(settings.AddressKind);
            List<string> addressLines = address.Lines;
            // The country is always the last address line.
            if (address.Country.Length > 0 && (!settings.PrintCountry || settings.IsHomeCountry(address.Country)))
                addressLines.RemoveAt(addressLines.Count - 1);
            lines.AddRange(addressLines);
            return lines;
        }

        /// <summary>Draws a sheet on a graphics whose world unit is the millimetre.</summary>
        public static void DrawForPrint(Graphics g, LabelFormat format, Slot[] slots, Settings settings)
        {
            using (Font font = LabelFont(settings))
            using (Pen frame = new Pen(Color.Black, 0.1f))
            {
                for (int i = 0; i < slots.Length; i++)
                {
                    RectangleF rect = format.GetRect(i);
                    if (settings.PrintBorders) g.DrawRectangle(frame, rect.X, rect.Y, rect.Width, rect.Height);
                    if (slots[i].State == SlotState.Used) DrawLabel(g, rect, slots[i].Lines, font, settings, Brushes.Black);
                }
            }
        }

        /// <summary>The label font with its size in millimetres, for a graphics in millimetres.</summary>
        public static Font LabelFont(Settings settings)
        {
            return new Font(settings.FontName, settings.FontSize * 25.4f / 72f, FontStyle.Regular, GraphicsUnit.World);
        }

        /// <summary>
        /// The lines as one block, centred in the label's height and starting LabelPadding from
        /// its left edge. A line too wide for the label is cut, and so is what lies below it.
        /// </summary>
        public static void DrawLabel(Graphics g, RectangleF rect, List<string> lines, Font font, Settings settings, Brush brush)
        {
            float lineHeight = font.GetHeight(g);
            float x = rect.X + settings.LabelPadding;
            float width = Math.Max(1f, rect.Width - 2 * settings.LabelPadding);
            // A block taller than the label starts at its top edge.
            float y = rect.Y + Math.Max(0f, (rect.Height - lines.Count * lineHeight) / 2f);
            GraphicsState state = g.Save();
            g.SetClip(rect, CombineMode.Intersect);
            using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.Character })
            {
                foreach (string line in lines)
                {
                    g.DrawString(line, font, brush, new RectangleF(x, y, width, lineHeight), format);
                    y += lineHeight;
                }
            }
            g.Restore(state);
        }
    }
}
