/*
 * Checks the label side of the program: the lines printed for one contact, how contacts are spread
 * over the places of a sheet, what the print drawing puts on a page, which own formats are
 * refused, and how settings are saved and licensing blocks printing. The contact tests build
 * contacts by hand and call Prepare before handing them to LabelRenderer. The settings and licence
 * tests first call TestSupport.NewDataFolder, and the saved file is expected in the folder it
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace EtikettenDruck.Tests
{
    // Label text, sheet layout, drawing, formats and the kept settings.
    public class LabelTests
    {
        /// <summary>
        /// Holds a business address in Germany and a home address in Austria, so the country rule
        /// and the address choice can both be seen.
        /// </summary>
        private static Contact Person()
        {
            Contact c = new Contact { FirstName = "Anna", LastName = "Meier", FullName = "Anna Meier", Company = "Meier GmbH" };
            c.Business = new Address { Street = "Hauptstraße 1", PostalCode = "10115", City = "Berlin", Country = "Deutschland" };
            c.Home = new Address { Street = "Gartenweg 2", PostalCode = "1010", City = "Wien", Country = "Österreich" };
            c.Prepare();
            return c;
        }

        [Fact]
        public void LabelLinesFollowCompanyCountryAndAddressKind()
        {
            Settings settings = new Settings();
            // With default settings the business address is used, the company comes first, and the
            // country Deutschland is left out.
            Assert.Equal(new[] { "Meier GmbH", "Anna Meier", "Hauptstraße 1", "10115 Berlin" }, LabelRenderer.BuildLines(Person(), settings));
            settings.PrintCompany = false;
            settings.AddressKind = AddressKind.Home;
            // With the home address and no company, Österreich is printed, because by default only
            // Deutschland counts as the home country.
            Assert.Equal(new[] { "Anna Meier", "Gartenweg 2", "1010 Wien", "Österreich" }, LabelRenderer.BuildLines(Person(), settings));
            // The list is split at the semicolon and compared regardless of case, so the lowercase
            // österreich still drops the country line and the postcode line ends the label.
            settings.HomeCountry = "Deutschland; österreich";
            Assert.Equal("1010 Wien", LabelRenderer.BuildLines(Person(), settings).Last());
        }

        [Fact]
        public void CompanyWithoutPersonIsPrintedOnce()
        {
            Contact c = new Contact { Company = "Stadtwerke", Mailing = new Address { City = "Bonn" } };
            c.Prepare();
            // The company appears once and fields left empty give no line, so only the city
            // remains of the address.
            Assert.Equal(new[] { "Stadtwerke", "Bonn" }, LabelRenderer.BuildLines(c, new Settings()));
        }

        [Fact]
        public void LayoutFillsFreePlacesAndAddsSheetsAsNeeded()
        {
            // Five contacts go on sheets of four places, with the first two places of sheet 0
            // blocked: -2 marks a blocked place, -1 a place left over after the last contact, so
            // the fifth contact starts a second sheet.
            List<int[]> pages = PrintLayout.Compute(5, 4, (page, position) => page == 0 && position < 2);
            Assert.Equal(new[] { new[] { -2, -2, 0, 1 }, new[] { 2, 3, 4, -1 } }, pages);
            // No contacts give no sheets at all, not one empty sheet.
            Assert.Empty(PrintLayout.Compute(0, 4, (page, position) => false));
        }

        [Fact]
        public void PrintDrawsUsedPlacesWithBordersInMillimetres()
        {
            LabelFormat format = LabelFormat.BuiltIn()[0];
            Settings settings = new Settings { FontName = FontFamily.GenericSansSerif.Name, PrintBorders = true };
            Slot[] slots = Enumerable.Range(0, format.Count).Select(i => new Slot { State = i == 0 ? SlotState.Used : SlotState.Empty }).ToArray();
            // The long line of M is wider than the label, so the test can see whether the text is
            // clipped.
            slots[0].Lines = new List<string> { "MMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMM", "Zeile" };
            // 840 by 1188 pixels is A4 (210 by 297 mm) at four pixels a millimetre.
            using (Bitmap sheet = new Bitmap(840, 1188))
            {
                using (Graphics g = Graphics.FromImage(sheet))
                {
                    g.Clear(Color.White);
                    // Four pixels a millimetre, as the preview draws the same code.
                    g.ScaleTransform(4f, 4f);
                    LabelRenderer.DrawForPrint(g, format, slots, settings);
                }
                // Text inside the first label, cut at its right edge, and a frame around the second.
                Func<int, int, bool> dark = (x, y) => sheet.GetPixel(x, y).GetBrightness() < 0.6f;
                // In millimetres this covers x 6 to 63.25 and y 5 to 40, inside the first label.
                Assert.Contains(Enumerable.Range(24, 230), x => Enumerable.Range(20, 140).Any(y => dark(x, y)));
                // x 71 to 138.5 and y 7.5 to 37.5 must stay blank, so the long line may not spill
                // into the second label.
                Assert.DoesNotContain(Enumerable.Range(284, 270), x => Enumerable.Range(30, 120).Any(y => dark(x, y)));
                // A dark pixel between x 69.5 and 70.75 mm at y 20 mm is the border of the second,
                // empty label.
                Assert.Contains(Enumerable.Range(278, 5), x => dark(x, 80));
            }
        }

        [Fact]
        public void UnusableOwnFormatsAreRefusedWithTheirReason()
        {
            List<LabelFormat> others = LabelFormat.BuiltIn();
            LabelFormat f = others[0].Clone();
            f.Name = " ";
            // Problem gives null for a usable format and otherwise a message, and the name is
            // checked before the rows.
            Assert.Contains("Namen", FormatDialog.Problem(f, others));
            // An existing name in upper case is still refused, so names are compared regardless of
            // case.
            f.Name = others[1].Name.ToUpper();
            Assert.Contains("gibt es schon", FormatDialog.Problem(f, others));
            f.Name = "Eigen";
            f.Rows = 0;
            Assert.Contains("Zeile", FormatDialog.Problem(f, others));
            f.Rows = 9;
            // For this format nine rows no longer fit on A4, while eight do.
            Assert.Contains("A4", FormatDialog.Problem(f, others));
            f.Rows = 8;
            Assert.Null(FormatDialog.Problem(f, others));
        }

        [Fact]
        public void SettingsAndOwnFormatsAreKeptInTheDataFolder()
        {
            string folder = TestSupport.NewDataFolder();
            Settings settings = new Settings { FontSize = 12f, FormatName = "Eigen" };
            LabelFormat own = LabelFormat.BuiltIn()[0].Clone();
            own.Name = "Eigen";
            settings.CustomFormats.Add(own);
            // Save writes Einstellungen.xml into the folder that NewDataFolder returned.
            settings.Save();
            Assert.True(File.Exists(Path.Combine(folder, "Einstellungen.xml")));
            Settings loaded = Settings.Load();
            Assert.Equal(12f, loaded.FontSize);
            // A clone of a built-in format comes back marked Custom, because it was stored among
            // the own formats.
            Assert.True(loaded.CustomFormats.Single().Custom);
            Assert.Equal("Eigen", loaded.FormatName);
        }

        [Fact]
        public void PrintingIsBlockedWithoutLicence()
        {
            TestSupport.NewDataFolder();
            // A fresh data folder has no licence, so the status must forbid printing and say that
            // it is blocked.
            LicenseStatus status = new LicenseService(new Settings()).GetStatus();
            Assert.False(status.CanPrint);
            Assert.Contains("gesperrt", status.Message);
        }
    }
}
