// Stand-in for classic Outlook, a host program that cannot be had here (no COM under Mono).
// It answers only the calls OutlookService makes: stores, folders, contact tables and contact
// items, all read from Kontakte.xml beside this DLL. Entry and store IDs are made from the
// position of each element in that file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Outlook
{
    public class Application
    {
        /// <summary>
        /// The type argument is ignored here, where Outlook supports only "MAPI", and Kontakte.xml
        /// is read again on every call, so a missing file fails only the calls made while it is
        /// gone.
        /// </summary>
        public NameSpace GetNamespace(string type)
        {
            // CodeBase, not Location, so a shadow-copied DLL still finds its data file.
            string dir = Path.GetDirectoryName(new Uri(typeof(Application).Assembly.CodeBase).LocalPath);
            var data = XElement.Load(Path.Combine(dir, "Kontakte.xml"));
            int n = 0;
            foreach (var e in data.Descendants().Where(x => x.Name == "Store" || x.Name == "Folder" || x.Name == "Contact"))
                e.SetAttributeValue("EntryID", (++n).ToString("X8").PadLeft(24, '0'));
            return new NameSpace(data);
        }
    }

    public class NameSpace
    {
        private readonly XElement data;

        internal NameSpace(XElement data)
        {
            this.data = data;
        }

        public Collection<Store> Stores => new Collection<Store>(data.Elements("Store").Select(e => new Store(e)));

        public Folder GetDefaultFolder(int type) => Stores.Item(1).GetDefaultFolder(type);

        public Folder GetFolderFromID(string entryId, string storeId) => new Folder(Find(entryId, storeId, false));

        public ContactItem GetItemFromID(string entryId, string storeId) => new ContactItem(Find(entryId, storeId, true));

        private XElement Find(string entryId, string storeId, bool item)
        {
            var found = data.Descendants().FirstOrDefault(e => (e.Name == "Contact") == item &&
                Folder.Id(e) == entryId && Folder.Id(e.AncestorsAndSelf("Store").First()) == storeId);
            return found ?? throw NotFound();
        }

        // MAPI_E_NOT_FOUND, as Outlook answers an unknown ID or name.
        internal static COMException NotFound() =>
            new COMException("Das Objekt wurde nicht gefunden.", unchecked((int)0x8004010F));
    }

    // Stores, Folders, UserProperties and Attachments: counted from 1 like Outlook.
    public class Collection<T>
    {
        private readonly List<T> items;

        internal Collection(IEnumerable<T> items)
        {
            this.items = items.ToList();
        }

        public int Count => items.Count;

        /// <summary>
        /// Only a number counted from 1 is taken, while Outlook's Folders and UserProperties also
        /// accept a name.
        /// </summary>
        public T Item(int index) => items[index - 1];
    }

    public class Store
    {
        private readonly XElement x;

        internal Store(XElement x)
        {
            this.x = x;
        }

        public int ExchangeStoreType => (int?)x.Attribute("ExchangeStoreType") ?? 0;

        public Folder GetRootFolder() => new Folder(x);

        public Folder GetDefaultFolder(int type) =>
            new Folder(x.Descendants("Folder").FirstOrDefault(e => (int?)e.Attribute("Default") == type) ?? throw NameSpace.NotFound());
    }

    // A store's root folder is its Store element; Folder elements hold the other folders.
    public class Folder
    {
        private readonly XElement x;

        internal Folder(XElement x)
        {
            this.x = x;
        }

        internal static string Id(XElement e) => (string)e.Attribute("EntryID");

        public string FolderPath => "\\\\" + string.Join("\\", x.AncestorsAndSelf().Reverse().Skip(1).Select(e => (string)e.Attribute("Name")));

        public string EntryID => Id(x);

        public string StoreID => Id(x.AncestorsAndSelf("Store").First());

        // 0 mail, 2 contacts
        public int DefaultItemType => (int?)x.Attribute("ItemType") ?? 0;

        public Collection<Folder> Folders => new Collection<Folder>(x.Elements("Folder").Select(e => new Folder(e)));

        public Table GetTable() => new Table(x.Elements("Contact").Select(e => new ContactItem(e)).ToList());
    }

    public class Table
    {
        private readonly List<ContactItem> rows;
        private int next;

        internal Table(List<ContactItem> rows)
        {
            this.rows = rows;
        }

        public Columns Columns { get; } = new Columns();

        public bool EndOfTable => next >= rows.Count;

        public object[,] GetArray(int maxRows)
        {
            var names = Columns.Names;
            var result = new object[Math.Min(maxRows, rows.Count - next), names.Count];
            for (int r = 0; r < result.GetLength(0); r++, next++)
                for (int c = 0; c < names.Count; c++)
                    result[r, c] = rows[next].Column(names[c]);
            return result;
        }
    }

    public class Columns
    {
        // Outlook's table starts with default columns of its own.
        internal readonly List<string> Names = new List<string> { "EntryID", "MessageClass" };

        public void RemoveAll() => Names.Clear();

        public void Add(string name)
        {
            if (!ContactItem.IsColumn(name)) throw NameSpace.NotFound();
            Names.Add(name);
        }
    }

    public class ContactItem
    {
        private const string Keywords = "urn:schemas-microsoft-com:office:office#Keywords";
        private const string BodyColumn = "http://schemas.microsoft.com/mapi/proptag/0x1000001F";
        // Index = SelectedMailingAddress: 1 home, 2 business, 3 other.
        private static readonly string[] Kinds = { "", "Home", "Business", "Other" };

        private readonly XElement x;

        internal ContactItem(XElement x)
        {
            this.x = x;
        }

        private string F(string name) => ((string)x.Attribute(name) ?? (string)x.Element(name) ?? "").Trim();

        internal static bool IsColumn(string name) =>
            name == Keywords || name == BodyColumn || typeof(ContactItem).GetProperty(name) != null ||
            Regex.IsMatch(name, "^(Mailing|Business|Home|Other)Address(Street|PostalCode|City|State|Country)$");

        internal object Column(string name)
        {
            if (name == Keywords) return Categories.Split(',', ';').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            // Outlook's tables hold only the first 255 characters of the notes.
            if (name == BodyColumn) return Body.Length > 255 ? Body.Substring(0, 255) : Body;
            if (name.StartsWith("Mailing")) name = Kinds[SelectedMailingAddress] + name.Substring(7);
            var p = typeof(ContactItem).GetProperty(name);
            return p != null ? p.GetValue(this) : F(name);
        }

        // One address as one text, e.g. "Hauptstraße 1\r\n12345 Musterstadt".
        private string Address(string kind) => string.Join("\r\n", new[] { F(kind + "AddressStreet"),
            (F(kind + "AddressPostalCode") + " " + F(kind + "AddressCity")).Trim(),
            F(kind + "AddressState"), F(kind + "AddressCountry") }.Where(s => s.Length > 0));

        public string MessageClass => F("MessageClass") == "" ? "IPM.Contact" : F("MessageClass");
        public string EntryID => F("EntryID");
        public string FullName => (FirstName + " " + LastName).Trim();
        public string FirstName => F("FirstName");
        public string LastName => F("LastName");
        public string Title => F("Title");
        public string CompanyName => F("CompanyName");
        public string Department => F("Department");
        public string JobTitle => F("JobTitle");
        public string FileAs => LastName.Length > 0 ? (LastName + ", " + FirstName).TrimEnd(' ', ',') : CompanyName;
        public string Categories => F("Categories");
        public string Body => F("Body");
        public string Email1Address => F("Email1Address");
        public string BusinessTelephoneNumber => F("BusinessTelephoneNumber");
        public string HomeTelephoneNumber => F("HomeTelephoneNumber");
        public string MobileTelephoneNumber => F("MobileTelephoneNumber");
        public string WebPage => F("WebPage");
        public string BusinessAddress => Address("Business");
        public string HomeAddress => Address("Home");
        public string OtherAddress => Address("Other");
        // Without a choice in the data, the first kind holding an address, as Outlook does.
        public int SelectedMailingAddress =>
            (int?)x.Attribute("SelectedMailingAddress") ?? Math.Max(0, Array.FindIndex(Kinds, k => k.Length > 0 && Address(k).Length > 0));
        public bool HasPicture => (bool?)x.Attribute("HasPicture") ?? false;

        public Collection<UserProperty> UserProperties =>
            new Collection<UserProperty>(x.Elements("UserProperty").Select(e => new UserProperty((string)e.Attribute("Name"), (string)e.Attribute("Value"))));

        public Collection<Attachment> Attachments =>
            new Collection<Attachment>(HasPicture ? new[] { new Attachment() } : new Attachment[0]);

        private string Name => FullName.Length > 0 ? FullName : CompanyName;

        /// <summary>
        /// Only a console line is written and modal is ignored, while Outlook opens the contact in
        /// a window of its own.
        /// </summary>
        public void Display(bool modal) => Console.WriteLine("Outlook (Stand-in): Kontakt \"" + Name + "\" geöffnet.");

        /// <summary>
        /// A new Inspector is built on every read from the contact's name alone, while Outlook
        /// gives the inspector of the item's window.
        /// </summary>
        public Inspector GetInspector => new Inspector(Name);
    }

    public class Inspector
    {
        private readonly string name;

        internal Inspector(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Only a console line is written, while Outlook brings the contact's window to the front.
        /// </summary>
        public void Activate() => Console.WriteLine("Outlook (Stand-in): Fenster von \"" + name + "\" nach vorn geholt.");
    }

    public class UserProperty
    {
        internal UserProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class Attachment
    {
        public string FileName => "ContactPicture.jpg";

        // The contact photo: a blank grey placeholder, drawn when it is saved.
        public void SaveAsFile(string path)
        {
            using (var image = new Bitmap(48, 48))
            {
                using (var g = Graphics.FromImage(image)) g.Clear(Color.LightGray);
                image.Save(path, ImageFormat.Jpeg);
            }
        }
    }
}
