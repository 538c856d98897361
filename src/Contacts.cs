/*
 * Holds the data behind address-label printing: contacts with four kinds of address, a read-only
 * detail view built from a contact, the grid geometry of label sheets, and user settings kept as
 * XML. A contact picks the address it prints through Stored, EffectiveKind and GetAddress, which
 * all read the shared static Contact.UseMailingFallback flag. Prepare must run after a contact's
 * raw fields are filled, because it computes the display, sort, search and category texts that the
 * rest of the code reads. LabelFormat turns a slot index into a rectangle in millimetres.
 * Settings.Load and Save read and write one XML file in DataFolder, and both swallow every error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;

namespace EtikettenDruck
{
    // ---------------------------------------------------------------------
    // Adresse / Kontakt
    // ---------------------------------------------------------------------

    public sealed class Address
    {
        public string Street = "";
        public string PostalCode = "";
        public string City = "";
        public string State = "";
        public string Country = "";

        /// <summary>
        /// Only Street, City and PostalCode count, so an address that holds nothing but State or
        /// Country is still treated as empty.
        /// </summary>
        public bool IsEmpty
        {
            get { return Street.Length == 0 && City.Length == 0 && PostalCode.Length == 0; }
        }

        // Sind die eingetragenen Felder beider Anschriften gleich (nur diese zählen)?
        public bool SameAs(Address other)
        {
            // Compares with ordinal, case-sensitive string equality and ignores State; a null
            // argument throws NullReferenceException.
            return Street == other.Street && PostalCode == other.PostalCode &&
                   City == other.City && Country == other.Country;
        }

        // Adresszeilen für den Etikettendruck
        public List<string> Lines
        {
            get
            {
                List<string> l = new List<string>();
                // Street may span several lines; splitting on CR and LF with empty entries
                // removed, then skipping whitespace-only parts, turns "Hauptstr.
                // 1\r\n\r\nHinterhaus" into two label lines.
                string[] street = Street.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string s in street)
                {
                    if (s.Trim().Length > 0) l.Add(s.Trim());
                }
                // Trimming keeps a lone postal code or city free of a stray space, and when both
                // are empty no locality line is added; State is never part of the label lines.
                string locality = (PostalCode + " " + City).Trim();
                if (locality.Length > 0) l.Add(locality);
                if (Country.Length > 0) l.Add(Country);
                return l;
            }
        }

        // die Anschrift in einer Zeile
        public string OneLine
        {
            // For example, street "Hauptstr. 1", postal code "12345", city "Ort" and country
            // "Deutschland" give "Hauptstr. 1, 12345 Ort, Deutschland".
            get { return string.Join(", ", Lines); }
        }
    }

    public enum AddressKind
    {
        /// <summary>
        /// Mailing is the enum's zero value, so an unset AddressKind field, such as
        /// Settings.AddressKind, means Mailing.
        /// </summary>
        Mailing,
        Business,
        Home,
        Other
    }

    // Ein Abschnitt der Detailansicht: Überschrift + Zeilen "Bezeichnung: Wert".
    public sealed class DetailSection
    {
        public string Title = "";
        public List<KeyValuePair<string, string>> Rows = new List<KeyValuePair<string, string>>();

        public void Add(string label, string value)
        {
            // Null, empty and whitespace-only values are dropped, so a contact field that was
            // never filled produces no row; kept values are trimmed.
            if (!string.IsNullOrWhiteSpace(value)) Rows.Add(new KeyValuePair<string, string>(label, value.Trim()));
        }
    }

    // Anzeige-Daten für die Detailansicht eines Kontakts.
    public sealed class ContactDetails
    {
        public string Name = "";                       // Überschrift = der Anzeigename
        public string Subtitle = "";                   // Position · Firma · Abteilung
        public List<DetailSection> Sections = new List<DetailSection>();
        public string Notes = "";
        public string Hint = "";                       // kleiner Hinweis ganz unten
        public byte[] Photo;

        public void Add(DetailSection section)
        {
            // Sections without rows are discarded, so the view only lists headings that have at
            // least one value.
            if (section.Rows.Count > 0) Sections.Add(section);
        }

        // Baut die Detailansicht aus einem Kontakt.
        public static ContactDetails FromContact(Contact c, string hint)
        {
            // Heading falls back from FullName to Company to FileAs. The subtitle leaves Company
            // out when there is no FullName, because the company is then already the heading, and
            // empty parts are filtered out before joining.
            ContactDetails d = new ContactDetails();
            // A null hint becomes an empty string so the view never holds null here.
            d.Hint = hint ?? "";
            // Anzeigename (die Überschrift der Detailansicht)
            d.Name = c.FullName.Length > 0 ? c.FullName : (c.Company.Length > 0 ? c.Company : c.FileAs);
            // Untertitel: Position · (Person und) Firma · Abteilung
            d.Subtitle = string.Join("  ·  ", new[]
                { c.JobTitle, (c.FullName.Length > 0 ? c.Company : ""), c.Department }
                .Where(s => s.Length > 0));
            // die Felder des Kontakts, je Abschnitt
            DetailSection nameSection = new DetailSection();
            // Each section is filled and then passed to d.Add, which drops it if every value was
            // blank.
            nameSection.Title = "Name";
            nameSection.Add("Vorname", c.FirstName);
            nameSection.Add("Nachname", c.LastName);
            nameSection.Add("Speichern unter", c.FileAs);
            d.Add(nameSection);
            DetailSection companySection = new DetailSection();
            companySection.Title = "Firma";
            companySection.Add("Firma", c.Company);
            companySection.Add("Abteilung", c.Department);
            companySection.Add("Position", c.JobTitle);
            d.Add(companySection);
            DetailSection addressSection = new DetailSection();
            addressSection.Title = "Adressen";
            // Unlike Address.Lines, this text includes State and keeps Street as entered. The
            // parts are joined with newlines and empty parts are skipped, so a fully empty address
            // yields "" and its row is left out.
            Func<Address, string> line = delegate(Address a)
            {
                return string.Join("\n", new[] { a.Street, (a.PostalCode + " " + a.City).Trim(), a.State, a.Country }
                    .Where(s => s.Length > 0));
            };
            addressSection.Add("Postanschrift", line(c.Mailing));
            addressSection.Add("Geschäftlich", line(c.Business));
            addressSection.Add("Privat", line(c.Home));
            addressSection.Add("Weitere", line(c.Other));
            d.Add(addressSection);
            DetailSection otherSection = new DetailSection();
            otherSection.Title = "Sonstiges";
            // CategoriesText is only filled by Contact.Prepare, so a contact that has not been
            // prepared shows no categories here.
            otherSection.Add("Kategorien", c.CategoriesText);
            d.Add(otherSection);
            return d;
        }
    }

    public sealed class Contact
    {
        /// <summary>
        /// Static, so it applies to every contact at once and is not a per-contact choice;
        /// EffectiveKind and GetAddress both read it.
        /// </summary>
        public static bool UseMailingFallback;

        public string EntryId = "";
        public string Notes = "";     // Bemerkungen
        public bool NotesComplete = true;  // vollständig eingelesen?

        public string FullName = "";
        public string FirstName = "";
        public string LastName = "";
        public string Company = "";
        public string Department = "";
        public string JobTitle = "";
        public string FileAs = "";
        public string[] Categories = new string[0];

        public Address Mailing = new Address();
        public Address Business = new Address();
        public Address Home = new Address();
        public Address Other = new Address();

        /// <summary>
        /// Null means the general kind passed to EffectiveKind or GetAddress is used; an override
        /// whose stored address is empty is ignored by both methods.
        /// </summary>
        public AddressKind? Override;   // einzelne Anschrift für diesen Kontakt wählen

        public bool Selected = true;

        /// <summary>
        /// CategoriesText, DisplayName, SortName, SearchText and Choices are derived fields that
        /// Prepare computes; they stay at their defaults or become stale until it runs again.
        /// </summary>
        public string CategoriesText = "";
        public string DisplayName = "";
        public string SortName = "";
        public string SearchText = "";
        public AddressKind[] Choices = new AddressKind[0];

        // Bezeichnung einer Anschriftsart
        public static string KindName(AddressKind kind)
        {
            // Mailing, and any value not tested above, maps to "Postanschrift".
            if (kind == AddressKind.Business) return "Geschäftlich";
            if (kind == AddressKind.Home) return "Privat";
            if (kind == AddressKind.Other) return "Weitere";
            return "Postanschrift";
        }

        // Die je Art eingetragene Adresse
        public Address Stored(AddressKind kind)
        {
            // Business, Home and Other are returned as stored even when empty. Mailing falls back
            // to the first non-empty of Mailing, Business and Home, and otherwise to Other, which
            // may also be empty. For example, with only Home filled, Stored(Mailing) returns Home.
            if (kind == AddressKind.Business) return Business;
            if (kind == AddressKind.Home) return Home;
            if (kind == AddressKind.Other) return Other;
            if (!Mailing.IsEmpty) return Mailing;
            if (!Business.IsEmpty) return Business;
            if (!Home.IsEmpty) return Home;
            return Other;
        }

        // Anschriftsart, die beim Drucken verwendet wird
        public AddressKind EffectiveKind(AddressKind general)
        {
            // Order of precedence: a non-empty override; then a non-Mailing general kind that has
            // an address; then that same kind even if empty, when the fallback flag is off. Only a
            // Mailing request, or a request with the fallback flag on, reaches the derivation
            // below.
            if (Override != null && !Stored(Override.Value).IsEmpty) return Override.Value;
            if (general != AddressKind.Mailing && !Stored(general).IsEmpty) return general;
            if (general != AddressKind.Mailing && !Contact.UseMailingFallback) return general;
            // die Art der Postanschrift aus der Gleichheit mit den eingetragenen
            // Anschriften ableiten
            Address m = Stored(AddressKind.Mailing);
            // The address m may itself be Business, Home or Other through Stored's fallback. With
            // Mailing empty and Business filled, m is Business, SameAs(Business) holds and
            // Business is reported. If nothing matches, or every address is empty, the result is
            // Mailing.
            if (!m.IsEmpty)
            {
                if (m.SameAs(Business)) return AddressKind.Business;
                if (m.SameAs(Home)) return AddressKind.Home;
                if (m.SameAs(Other)) return AddressKind.Other;
            }
            return AddressKind.Mailing;
        }

        // Anschrift bei gewählter Art
        public Address GetAddress(AddressKind general)
        {
            // Follows the same precedence as EffectiveKind, so the address printed agrees with the
            // kind reported. The result can still be empty when no address fits.
            if (Override != null)
            {
                Address o = Stored(Override.Value);
                if (!o.IsEmpty) return o;
            }
            Address a = Stored(general);
            // Falls back to the mailing lookup only when the chosen non-Mailing address is empty
            // and the static flag is on.
            if (a.IsEmpty && general != AddressKind.Mailing && Contact.UseMailingFallback)
                a = Stored(AddressKind.Mailing);
            return a;
        }

        /// <summary>
        /// Must be called after the contact's fields are set and again after they change, because
        /// the lists, searches and FromContact read the fields computed here.
        /// </summary>
        public void Prepare()
        {
            CategoriesText = string.Join(", ", Categories);

            // alle eingetragenen Anschriften
            List<AddressKind> list = new List<AddressKind>();
            // Mailing is left out; Choices lists only those of Business, Home and Other that have
            // an address, in that order.
            AddressKind[] kinds = new[] { AddressKind.Business, AddressKind.Home, AddressKind.Other };
            foreach (AddressKind kind in kinds)
            {
                if (!Stored(kind).IsEmpty) list.Add(kind);
            }
            Choices = list.ToArray();

            // LastName "Meier" with FirstName "Anna" gives "Meier, Anna". Without a last name, the
            // chain falls back to FullName, then FileAs, then Company, which may be empty.
            if (LastName.Length > 0) DisplayName = FirstName.Length > 0 ? (LastName + ", " + FirstName) : LastName;
            else if (FullName.Length > 0) DisplayName = FullName;
            else if (FileAs.Length > 0) DisplayName = FileAs;
            else DisplayName = Company;

            // "Meier Anna" in the example above; when both names are empty, sorting uses
            // DisplayName instead.
            SortName = (LastName + " " + FirstName).Trim();
            if (SortName.Length == 0) SortName = DisplayName;

            // Lowercased with the current culture, so matching needs a lowercased query. Streets,
            // first and last names and Notes are not included; only postal codes and cities of all
            // four addresses are.
            SearchText = string.Join(" ", new[]
            {
                FullName, FileAs, Company, Department, JobTitle, CategoriesText,
                Mailing.PostalCode, Mailing.City,
                Business.PostalCode, Business.City, Home.PostalCode, Home.City, Other.PostalCode, Other.City
            }).ToLower();
        }
    }

    // ---------------------------------------------------------------------
    // Seitenlayout
    // ---------------------------------------------------------------------

    public sealed class LabelFormat
    {
        public string Name = "";
        /// <summary>
        /// Defaults describe a 3 × 8 grid of 70 × 36 mm labels with zero margins and gaps.
        /// </summary>
        public int Columns = 3;
        public int Rows = 8;
        // Maße in Millimeter
        public float Width = 70f;
        public float Height = 36f;
        public float MarginLeft;
        public float MarginTop;
        public float GapX;
        public float GapY;

        public bool Custom;     // nicht im Programm eingebaut

        /// <summary>
        /// Derived from Columns and Rows, so it is excluded from XML serialization.
        /// </summary>
        [XmlIgnore]
        public int Count { get { return Columns * Rows; } }

        // Rechteck (in Millimeter) für den Etiketten-Platz
        public RectangleF GetRect(int position)
        {
            // Slots run row by row from the top left. With 3 columns, position 4 gives row 1, col
            // 1, so x = MarginLeft + 1 × (Width + GapX). Positions at or beyond Count land below
            // the grid, and Columns 0 throws DivideByZeroException.
            int row = position / Columns;
            int col = position % Columns;
            return new RectangleF(
                MarginLeft + col * (Width + GapX),
                MarginTop + row * (Height + GapY),
                Width, Height);
        }

        // Passt das Layout auf einen Bogen von 210 x 297 mm?
        public bool FitsOnPage
        {
            get
            {
                // Gaps lie only between labels, hence Columns − 1 and Rows − 1. With 3 × 70 mm and
                // no gap the right edge is exactly 210. The 0.05 mm allowance below lets such
                // exact fits pass despite float rounding.
                float right = MarginLeft + Columns * Width + (Columns - 1) * GapX;
                float bottom = MarginTop + Rows * Height + (Rows - 1) * GapY;
                return MarginLeft >= 0 && MarginTop >= 0 && right <= 210.05f && bottom <= 297.05f;
            }
        }

        public LabelFormat Clone()
        {
            // Every field is a value type or a string, so the shallow copy can be edited without
            // touching the original; Custom is copied too.
            return (LabelFormat)MemberwiseClone();
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// GapY is left at 0 and Custom stays false, which marks a format as built in.
        /// </summary>
        private static LabelFormat F(string name, int cols, int rows, float w, float h, float left, float top, float gapX)
        {
            LabelFormat f = new LabelFormat();
            f.Name = name;
            f.Columns = cols; f.Rows = rows; f.Width = w; f.Height = h;
            f.MarginLeft = left; f.MarginTop = top; f.GapX = gapX;
            return f;
        }

        /// <summary>
        /// Builds a new list on each call, so callers can change the returned formats without
        /// affecting later calls.
        /// </summary>
        public static List<LabelFormat> BuiltIn()
        {
            return new List<LabelFormat>
            {
                F("Avery Zweckform 3475 / 3490 – 70 × 36 mm (24 je Bogen)",     3, 8,  70f,   36f,   0f,       4.5f,    0f),
                F("Avery Zweckform 3474 – 70 × 37 mm (24 je Bogen)",            3, 8,  70f,   37f,   0f,       0.5f,    0f),
                F("Avery Zweckform 3422 – 70 × 35 mm (24 je Bogen)",            3, 8,  70f,   35f,   0f,       8.5f,    0f),
                F("Avery Zweckform 3652 – 70 × 42,3 mm (21 je Bogen)",          3, 7,  70f,   42.3f, 0f,       0.45f,   0f),
                F("Avery Zweckform 3481 – 70 × 41 mm (21 je Bogen)",            3, 7,  70f,   41f,   0f,       5f,      0f),
                F("Avery Zweckform 3421 – 70 × 25,4 mm (33 je Bogen)",          3, 11, 70f,   25.4f, 0f,       8.8f,    0f),
                F("Avery Zweckform 3420 – 70 × 16,9 mm (51 je Bogen)",          3, 17, 70f,   16.9f, 0f,       4.85f,   0f),
                F("Avery Zweckform 3484 – 105 × 37 mm (16 je Bogen)",           2, 8,  105f,  37f,   0f,       0.5f,    0f),
                F("Avery Zweckform 3477 – 105 × 41 mm (14 je Bogen)",           2, 7,  105f,  41f,   0f,       5f,      0f),
                F("Avery Zweckform 3653 – 105 × 42,3 mm (14 je Bogen)",         2, 7,  105f,  42.3f, 0f,       0.45f,   0f),
                F("Avery Zweckform 3424 – 105 × 48 mm (12 je Bogen)",           2, 6,  105f,  48f,   0f,       4.5f,    0f),
                F("Avery Zweckform 3425 – 105 × 57 mm (10 je Bogen)",           2, 5,  105f,  57f,   0f,       6f,      0f),
                F("Avery Zweckform 3426 – 105 × 70 mm (8 je Bogen)",            2, 4,  105f,  70f,   0f,       8.5f,    0f),
                F("Avery Zweckform 3427 – 105 × 74 mm (8 je Bogen)",            2, 4,  105f,  74f,   0f,       0.5f,    0f),
                F("Avery Zweckform 3483 – 105 × 148 mm (4 je Bogen)",           2, 2,  105f,  148f,  0f,       0.5f,    0f),
                F("Avery Zweckform L7159 – 63,5 × 33,9 mm (24 je Bogen)",       3, 8,  63.5f, 33.9f, 7.21f,    12.9f,   2.54f),
                F("Avery Zweckform L7160 – 63,5 × 38,1 mm (21 je Bogen)",       3, 7,  63.5f, 38.1f, 7.21f,    15.15f,  2.54f),
                F("Avery Zweckform L7161 – 63,5 × 46,6 mm (18 je Bogen)",       3, 6,  63.5f, 46.6f, 7.21f,    8.7f,    2.54f),
                F("Avery Zweckform L7162 – 99,1 × 33,9 mm (16 je Bogen)",       2, 8,  99.1f, 33.9f, 4.65f,    12.9f,   2.5f),
                F("Avery Zweckform L7163 – 99,1 × 38,1 mm (14 je Bogen)",       2, 7,  99.1f, 38.1f, 4.65f,    15.15f,  2.5f),
                F("Avery Zweckform L7165 – 99,1 × 67,7 mm (8 je Bogen)",        2, 4,  99.1f, 67.7f, 4.65f,    13.1f,   2.5f),
                F("Avery Zweckform 4780 – 48,5 × 25,4 mm (40 je Bogen)",        4, 10, 48.5f, 25.4f, 8f,       21.5f,   0f),
                F("Avery Zweckform 3667 – 48,5 × 16,9 mm (64 je Bogen)",        4, 16, 48.5f, 16.9f, 8f,       13.3f,   0f),
                F("Avery Zweckform 3666 – 38 × 21,2 mm (65 je Bogen)",          5, 13, 38f,   21.2f, 10f,      10.7f,   0f)
            };
        }
    }

    // ---------------------------------------------------------------------
    // Einstellungen des Benutzers (werden unter %APPDATA%\EtikettenDruck gespeichert)
    // ---------------------------------------------------------------------

    public sealed class Settings
    {
        public string PrinterName = "";
        public string FormatName = "";
        public string FontName = "Arial";
        public float FontSize = 10f;
        public float LabelPadding = 5f;
        public float OffsetX;
        public float OffsetY;
        /// <summary>
        /// Defaults to Mailing, the enum's zero value.
        /// </summary>
        public AddressKind AddressKind;
        public bool PrintCompany = true;
        public bool PrintBorders;
        public bool PrintCountry = true;
        /// <summary>
        /// Read by IsHomeCountry; entries are separated by commas or semicolons.
        /// </summary>
        public string HomeCountry = "Deutschland";   // Inland-Länder des Benutzers (mehrere durch Komma oder Semikolon)
        public bool HideWithoutAddress = true;
        public bool FallbackToMailing;

        // Ordner für die Auswahl aus Kontakten
        public string FolderEntryId = "";
        public string FolderStoreId = "";

        public List<LabelFormat> CustomFormats = new List<LabelFormat>();

        // Lizenz
        public string LicenseKunde = "";
        public string LicensePortalBaseUrl = "";
        public string LicenseLastSeenUtc = "";

        // Aktualisierung
        public string UpdateState = "";
        public string UpdateFrom = "";
        public string UpdateTo = "";
        public string UpdateTime = "";
        public string UpdateModeUsed = "";
        public string UpdateReason = "";
        public string UpdateFailedVersion = "";
        public string UpdateReportedKey = "";
        public string LastHeartbeatUtc = "";

        /// <summary>
        /// A non-blank ETIKETTENDRUCK_DATEN environment variable overrides the default folder under
        /// ApplicationData. It is re-evaluated on each access, so Load and Save follow a changed
        /// variable.
        /// </summary>
        public static string DataFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("ETIKETTENDRUCK_DATEN");
                if (string.IsNullOrWhiteSpace(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EtikettenDruck");
                return folder;
            }
        }
        private static string FilePath { get { return Path.Combine(DataFolder, "Einstellungen.xml"); } }

        // Gehört das Land zu den eingetragenen Inland-Ländern (durch Komma oder
        // Semikolon getrennt, ohne Beachtung der Groß-/Kleinschreibung)?
        public bool IsHomeCountry(string country)
        {
            // A null country throws. HomeCountry "Deutschland; Österreich" with country "
            // österreich " matches after trimming. An empty HomeCountry splits into one empty
            // entry, so it matches only an empty country.
            string c = country.Trim();
            return (HomeCountry ?? "").Split(new char[] { ',', ';' })
                .Any(h => string.Equals(h.Trim(), c, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// A missing file returns defaults, and so does any exception while opening or
        /// deserializing, such as malformed XML.
        /// </summary>
        public static Settings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    using (FileStream stream = File.OpenRead(FilePath))
                    {
                        Settings s = (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
                        // Guards against a null list so later code can iterate it without checks.
                        if (s.CustomFormats == null) s.CustomFormats = new List<LabelFormat>();
                        // Every format stored in the settings file is user-defined, so the flag is
                        // forced on whatever the file says.
                        foreach (LabelFormat f in s.CustomFormats) f.Custom = true;
                        // Clamps the size to 5..30, for example 40 becomes 30 and 2 becomes 5;
                        // this happens only on load, not on save.
                        s.FontSize = Math.Max(5f, Math.Min(30f, s.FontSize));
                        return s;
                    }
                }
            }
            catch
            {
                // unlesbare Datei: Standardwerte verwenden
            }
            return new Settings();
        }

        public void Save()
        {
            try
            {
                // Creates the data folder if needed, and does nothing when it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // File.Create truncates an existing file, and any failure is swallowed, so a
                // failed save leaves no trace for the user.
                using (FileStream stream = File.Create(FilePath))
                    new XmlSerializer(typeof(Settings)).Serialize(stream, this);
            }
            catch
            {
                // Einstellungen sind nur Komfort
            }
        }
    }

    // Ein Ordner zur Auswahl
    public sealed class FolderInfo
    {
        public string Name = "";
        public string EntryId = "";
        public string StoreId = "";

        /// <summary>
        /// Returns Name so that code relying on ToString, such as list display, shows the folder's
        /// name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
