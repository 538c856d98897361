/*
 * Reads contact folders, contacts, notes, details and photos from a late-bound Outlook COM object.
 * Every public async method wraps its work in Run, which queues it to one dedicated STA thread.
 * That thread connects lazily before each piece of work and reconnects once if the connection has
 * dropped. The app and ns fields are shared by all queued work and are touched only on that
 * thread. Contact lists are read in blocks through a folder table, while notes, details and photos
 * are read item by item. DisconnectAsync releases the COM objects, and Dispose stops the queue.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace EtikettenDruck
{
    /// <summary>
    /// Callers must not touch app or ns directly, because only the worker thread may use them.
    /// After Dispose, any new Run or DisconnectAsync call meets a queue that is already closed for
    /// adding.
    /// </summary>
    public sealed class OutlookService : IDisposable
    {
        /// <summary>
        /// The folder and item type constants are passed to GetDefaultFolder, compared with
        /// DefaultItemType or compared with ExchangeStoreType.
        /// </summary>
        private const int OlFolderContacts = 10;
        private const int OlFolderDeletedItems = 3;
        private const int OlContactItem = 2;
        private const int OlExchangePublicFolder = 2;

        /// <summary>
        /// This is a DASL property name. It is requested as a table column and is also used as the
        /// lookup key for categories, even when the Categories column is used in its place.
        /// </summary>
        private const string Keywords =
            "urn:schemas-microsoft-com:office:office#Keywords";

        // PR_BODY – Notizen. Die Tabelle liefert davon nur den Anfang.
        private const string NotesColumn =
            "http://schemas.microsoft.com/mapi/proptag/0x1000001F";
        /// <summary>
        /// A table notes value shorter than this limit is taken as the whole text. A value of this
        /// length or longer may be cut off, so the full body is fetched later through
        /// GetNotesAsync.
        /// </summary>
        private const int NotesPrefixLimit = 250;

        /// <summary>
        /// These are the table columns requested by LoadContacts. The order does not matter for
        /// reading, because the position of each column that is accepted is recorded in a
        /// dictionary.
        /// </summary>
        private static readonly string[] Columns =
        {
            "MessageClass", "EntryID", "FullName", "FirstName", "LastName",
            "CompanyName", "Department", "JobTitle", "FileAs", Keywords,
            "MailingAddressStreet", "MailingAddressPostalCode",
            "MailingAddressCity", "MailingAddressState", "MailingAddressCountry",
            "BusinessAddressStreet", "BusinessAddressPostalCode",
            "BusinessAddressCity", "BusinessAddressState", "BusinessAddressCountry",
            "HomeAddressStreet", "HomeAddressPostalCode",
            "HomeAddressCity", "HomeAddressState", "HomeAddressCountry",
            "OtherAddressStreet", "OtherAddressPostalCode",
            "OtherAddressCity", "OtherAddressState", "OtherAddressCountry"
        };

        /// <summary>
        /// This is the single consumer of the queue. It lives as long as the queue accepts or still
        /// holds actions.
        /// </summary>
        private readonly Thread thread;
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        /// <summary>
        /// The app and ns fields are null while disconnected. Connect assigns ns before app, and
        /// the reconnect and disconnect paths clear both.
        /// </summary>
        private object app;
        private object ns;

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        public OutlookService()
        {
            // Own STA thread: all COM calls to Outlook run on this one thread.
            thread = new Thread(() =>
            {
                // GetConsumingEnumerable blocks while the queue is empty. It ends only after
                // CompleteAdding, once every remaining action has run.
                foreach (var action in queue.GetConsumingEnumerable()) action();
            });
            // As a background thread it does not keep the process alive if Dispose is never
            // called.
            thread.IsBackground = true;
            thread.Name = "Outlook";
            // The apartment state has to be set before Start, otherwise it throws.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public void Dispose()
        {
            // Actions already queued still run. Afterwards the worker loop ends and the thread
            // exits, without any COM release happening here.
            queue.CompleteAdding();
        }

        /// <summary>
        /// This is the only way work reaches the COM thread. The returned task finishes with the
        /// work's result, or with the exception from the last attempt.
        /// </summary>
        private Task<T> Run<T>(Func<T> work)
        {
            // RunContinuationsAsynchronously keeps the caller's continuations from running inline
            // on the STA thread, where they would block the next queued action.
            var tcs = new TaskCompletionSource<T>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            void Execute()
            {
                try
                {
                    T result;
                    try
                    {
                        // Connect returns at once when already connected, so calling it before
                        // every piece of work costs nothing.
                        Connect();
                        result = work();
                    }
                    catch (Exception ex) when (IsDisconnected(ex))
                    {
                        // Outlook war geschlossen. Nur nach einem erkennbaren
                        // Verbindungsfehler neu verbinden.
                        app = null;
                        ns = null;
                        Connect();
                        result = work();
                    }
                    tcs.SetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }

            // If the queue is already closed, queue.Add throws InvalidOperationException straight
            // to the caller, and no task is returned.
            queue.Add(Execute);
            return tcs.Task;
        }

        /// <summary>
        /// Passing -1 to AllowSetForegroundWindow allows any process, Outlook included, to bring
        /// its window to the front. Any failure of the native call, such as user32 being
        /// unavailable, is ignored.
        /// </summary>
        public static void AllowOutlookToFront()
        {
            try { AllowSetForegroundWindow(-1); }
            catch { }
        }

        // Fehlendes oder nicht registriertes Outlook ist eine endgültige
        // Antwort; ein erneuter Versuch hilft nicht.
        public static bool IsPermanentError(Exception ex)
        {
            // The HRESULT is compared as unsigned so that it can match the hex literals.
            // InvalidOperationException covers the not-found error thrown by Connect.
            uint code = (uint)ex.HResult;
            return ex is InvalidOperationException ||
                code == 0x80040154 || code == 0x800401F3;
        }

        /// <summary>
        /// The task result is true when the release ran on the worker thread. It is false when the
        /// queue was already closed.
        /// </summary>
        public Task DisconnectAsync()
        {
            var tcs = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            try
            {
                // The release is queued like any other work, so it runs after earlier calls and
                // never at the same time as one.
                queue.Add(() =>
                {
                    // Freigeben, nicht nur null setzen. Outlook darf geöffnet
                    // bleiben, aber dieses Programm hält keine COM-Verbindung mehr.
                    try
                    {
                        // The namespace is released before the application object that created it.
                        if (ns != null) Marshal.FinalReleaseComObject(ns);
                    }
                    catch { }

                    try
                    {
                        if (app != null) Marshal.FinalReleaseComObject(app);
                    }
                    catch { }

                    ns = null;
                    app = null;
                    // Collecting and waiting for finalizers releases any runtime callable wrappers
                    // still held by earlier dynamic calls. Only then is the COM server free of
                    // references from this process.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    tcs.SetResult(true);
                });
            }
            catch (InvalidOperationException)
            {
                // Die Queue ist bereits geschlossen. Das ist kein Fehler.
                tcs.SetResult(false);
            }

            return tcs.Task;
        }

        /// <summary>
        /// This decides whether Run clears the connection and retries. Many catch filters in this
        /// class use it to let connection loss escape their local error handling, so that the retry
        /// can happen.
        /// </summary>
        private static bool IsDisconnected(Exception ex)
        {
            // Ein bereits freigegebenes COM-Objekt heißt eindeutig "Objekt weg"
            // und rechtfertigt Reconnect.
            if (ex is InvalidComObjectException) return true;

            // Zusaetzlich die bekannten nativen HRESULTs fuer "Objekt weg".
            uint code = (uint)ex.HResult;
            // Only a COMException with one of these codes counts here. Any other exception type
            // with the same HResult does not trigger a reconnect.
            return ex is COMException && (
                code == 0x800706BA ||  // RPC_S_SERVER_UNAVAILABLE
                code == 0x800706BE ||  // RPC_S_CALL_FAILED
                code == 0x80010108 ||  // RPC_E_DISCONNECTED
                code == 0x80010007);   // RPC_E_SERVER_DIED
        }

        /// <summary>
        /// This sets up the connection and does nothing when already connected. On failure, app
        /// stays null, so the next Run tries again from the start.
        /// </summary>
        private void Connect()
        {
            if (app != null) return;

            Type type;
            // Mono has no COM: there the stand-in assembly "Outlook" beside the program is used.
            try { type = Type.GetTypeFromProgID("Outlook.Application"); }
            catch (NotImplementedException) { type = Type.GetType("Outlook.Application, Outlook"); }
            // GetTypeFromProgID returns null when the ProgID is not registered. The
            // InvalidOperationException thrown here is what IsPermanentError treats as final.
            if (type == null)
                throw new InvalidOperationException(
                    "Das klassische Outlook wurde auf diesem Computer nicht gefunden.");

            // app is set only once the namespace is there, so a failed request connects anew
            // next time.
            object created = Activator.CreateInstance(type);
            // The namespace comes from the MAPI call on the new instance. If this call throws, app
            // is left null.
            ns = created.GetType().InvokeMember("GetNamespace",
                BindingFlags.InvokeMethod, null, created, new object[] { "MAPI" });
            app = created;
        }

        // -----------------------------------------------------------------
        // Ordner
        // -----------------------------------------------------------------

        private static FolderInfo ToInfo(dynamic folder)
        {
            // FolderPath starts with backslashes, such as "\\Mailbox\Contacts". After TrimStart
            // the name is "Mailbox\Contacts".
            string path = folder.FolderPath ?? "";
            return new FolderInfo
            {
                Name = path.TrimStart('\\'),
                EntryId = folder.EntryID,
                StoreId = folder.StoreID
            };
        }

        public Task<FolderInfo> GetDefaultFolderAsync() => Run(() =>
        {
            // The cast turns the dynamic result back into a static type, so that Run's type
            // parameter is FolderInfo.
            return (FolderInfo)ToInfo(((dynamic)ns).GetDefaultFolder(OlFolderContacts));
        });

        public Task<FolderInfo> TryGetFolderAsync(string entryId, string storeId) => Run(() =>
        {
            // An unknown or inaccessible folder gives null. Connection loss is not swallowed here,
            // so Run can reconnect and retry.
            try { return (FolderInfo)ToInfo(((dynamic)ns).GetFolderFromID(entryId, storeId)); }
            catch (Exception ex) when (!IsDisconnected(ex)) { return null; }
        });

        /// <summary>
        /// The result holds each contact folder of every store except public folder stores, with
        /// each store's Deleted Items subtree left out.
        /// </summary>
        public Task<List<FolderInfo>> ScanFoldersAsync() => Run(() =>
        {
            var result = new List<FolderInfo>();
            var stores = ((dynamic)ns).Stores;
            int len = stores.Count;
            // COM collections are 1-based, so the loop runs from 1 to Count inclusive.
            for (int i = 1; i <= len; i++)
            {
                try
                {
                    dynamic store = stores.Item(i);
                    // When ExchangeStoreType cannot be read, for example on a store that is not an
                    // Exchange store, it stays -1 and the store is scanned.
                    int type = -1;
                    try { type = (int)store.ExchangeStoreType; } catch { }
                    // Öffentliche Ordner überspringen: der Zugriff kann je nach
                    // Profil lange blockieren.
                    if (type == OlExchangePublicFolder) continue;

                    // A null deletedId means no Deleted Items folder was found, and then nothing
                    // is excluded.
                    string deletedId = null;
                    try { deletedId = (string)store.GetDefaultFolder(OlFolderDeletedItems).EntryID; }
                    catch { }
                    // An error inside one store skips only that store. A lost connection escapes
                    // to Run.
                    Walk(store.GetRootFolder(), result, deletedId, 0);
                }
                catch (Exception ex) when (!IsDisconnected(ex)) { }
            }
            return result;
        });

        /// <summary>
        /// The walk is depth-first and pre-order. A folder is added before its children, and
        /// children are walked even when the parent is not a contact folder.
        /// </summary>
        private static void Walk(dynamic folder, List<FolderInfo> result,
            string deletedId, int depth)
        {
            // Sehr tiefe Ordnerstrukturen können Outlook lange beschäftigen.
            if (depth > 8) return;

            try
            {
                // Returning here drops the whole Deleted Items subtree, not just the folder
                // itself.
                if (deletedId != null && (string)folder.EntryID == deletedId) return;

                // Nur Ordner anbieten, deren Standard-Elementtyp Kontakte sind.
                if ((int)folder.DefaultItemType == OlContactItem)
                    result.Add(ToInfo(folder));

                // An error in any child is caught inside that child's own Walk call. Its siblings
                // are still visited.
                dynamic folders = folder.Folders;
                int len = folders.Count;
                for (int i = 1; i <= len; i++)
                    Walk(folders.Item(i), result, deletedId, depth + 1);
            }
            catch (Exception ex) when (!IsDisconnected(ex)) { }
        }

        // -----------------------------------------------------------------
        // Verzeichnisdaten (schnell über Table.GetArray)
        // -----------------------------------------------------------------

        public Task<List<Contact>> LoadContactsAsync(FolderInfo info, IProgress<int> progress) => Run(() =>
        {
            // The first attempt includes the notes column. Any failure other than lost connection
            // repeats the whole load without notes, and progress counting starts again from zero.
            try
            {
                return LoadContacts(info, progress, true);
            }
            catch (Exception ex) when (!IsDisconnected(ex))
            {
                // Die Abfrage mit Notizspalte kann fehlschlagen. Dann ohne
                // Notizen laden.
                return LoadContacts(info, progress, false);
            }
        });

        /// <summary>
        /// Each loaded contact gets its notes prefix, with NotesComplete set only when that prefix
        /// is known to be the full text.
        /// </summary>
        private List<Contact> LoadContacts(
            FolderInfo info, IProgress<int> progress, bool includeNotes)
        {
            dynamic source = ((dynamic)ns).GetFolderFromID(info.EntryId, info.StoreId);
            dynamic table = source.GetTable();
            dynamic columns = table.Columns;
            // The table's default columns are removed, so each row holds only the columns added
            // below.
            columns.RemoveAll();

            var index = new Dictionary<string, int>();
            int pos = 0;
            var requested = includeNotes
                ? Columns.Concat(new[] { NotesColumn })
                : Columns;
            foreach (var column in requested)
            {
                // A column the store rejects gets no index entry. The raw lookup then yields null
                // for it, and val yields an empty string.
                try
                {
                    columns.Add(column);
                    // The pos counter advances only on success, so each recorded index matches the
                    // column's real position in the returned rows.
                    index[column] = pos++;
                }
                catch (Exception ex) when (!IsDisconnected(ex)) { }
            }
            // If Categories is accepted, it is stored under the Keywords key, so the row reading
            // below uses the same key either way.
            if (!index.ContainsKey(Keywords))
            {
                // Wird die Keywords-Spalte nicht angenommen, ersatzweise
                // Categories verwenden.
                try { columns.Add("Categories"); index[Keywords] = pos++; }
                catch (Exception ex) when (!IsDisconnected(ex)) { }
            }

            var list = new List<Contact>();
            // Each GetArray call advances the table's position, so the loop ends once EndOfTable
            // turns true or an empty block comes back.
            while (!table.EndOfTable)
            {
                // Zeilen in Blöcken zu 500 holen.
                object[,] rows = (object[,])table.GetArray(500);
                if (rows == null) break;
                // The array bounds are read rather than assumed to be zero, because a COM
                // SAFEARRAY can be 1-based.
                int firstRow = rows.GetLowerBound(0), lastRow = rows.GetUpperBound(0);
                int firstColumn = rows.GetLowerBound(1);
                if (lastRow < firstRow) break;

                for (int r = firstRow; r <= lastRow; r++)
                {
                    // These delegates capture r and are used only within the same iteration, so
                    // each one reads the current row.
                    Func<string, object> raw = delegate (string name)
                    {
                        int idx;
                        return index.TryGetValue(name, out idx) ? rows[r, firstColumn + idx] : null;
                    };
                    Func<string, string> val = delegate (string name)
                    {
                        return Clean(raw(name));
                    };

                    // Gemeinsame/freigegebene Ordner können Aufgaben, Journale o. ä.
                    // enthalten. Nur wirkliche Kontakte sind druckbare Datensätze.
                    string messageClass = val("MessageClass");
                    // An empty message class, for example when the column was rejected, keeps the
                    // row. So "IPM.Contact.Special" passes, while "IPM.Task" is skipped.
                    if (messageClass.Length > 0 &&
                        !messageClass.StartsWith("IPM.Contact",
                            StringComparison.OrdinalIgnoreCase))
                        continue;

                    var c = new Contact
                    {
                        EntryId = ToEntryId(raw("EntryID")),
                        FullName = val("FullName"),
                        FirstName = val("FirstName"),
                        LastName = val("LastName"),
                        Company = val("CompanyName"),
                        Department = val("Department"),
                        JobTitle = val("JobTitle"),
                        FileAs = val("FileAs"),
                        Categories = ToCategories(raw(Keywords)),
                        Mailing = ReadAddress(val, "Mailing"),
                        Business = ReadAddress(val, "Business"),
                        Home = ReadAddress(val, "Home"),
                        Other = ReadAddress(val, "Other"),
                        // Nur der Anfang der Notizen. Der volle Text wird bei
                        // Bedarf einzeln nachgeladen.
                        Notes = val(NotesColumn)
                    };
                    // For example, a 40-character prefix is complete, but a prefix at the limit
                    // may be truncated. Without the notes column, Notes is empty and NotesComplete
                    // is false.
                    c.NotesComplete = index.ContainsKey(NotesColumn) &&
                        c.Notes.Length < NotesPrefixLimit;
                    c.Prepare();
                    list.Add(c);

                }

                // The running total is reported once per block of up to 500 rows, not once per
                // contact.
                if (progress != null) progress.Report(list.Count);
            }

            return list;
        }

        /// <summary>
        /// The street, postal code, city, state and country fields are built from the prefix, such
        /// as "Business" plus "AddressCity" giving "BusinessAddressCity".
        /// </summary>
        private static Address ReadAddress(Func<string, string> text, string prefix)
        {
            return new Address
            {
                Street = text(prefix + "AddressStreet"),
                PostalCode = text(prefix + "AddressPostalCode"),
                City = text(prefix + "AddressCity"),
                State = text(prefix + "AddressState"),
                Country = text(prefix + "AddressCountry")
            };
        }

        /// <summary>
        /// Any value that is not a string, including null, numbers and byte arrays, becomes an
        /// empty string.
        /// </summary>
        private static string Clean(object value)
        {
            string s = value as string;
            return s == null ? "" : s.Trim();
        }

        // Die EntryID kommt als Text oder als byte[]; byte[] wird
        // hexadezimal geschrieben.
        private static string ToEntryId(object value)
        {
            // For example, bytes 0x0A and 0xFF become "0A-FF" from BitConverter and then "0AFF"
            // once the dashes are removed.
            byte[] raw = value as byte[];
            if (raw == null) return Clean(value);
            return BitConverter.ToString(raw).Replace("-", "");
        }

        public Task<bool> DisplayAsync(string entryId, string storeId) => Run(() =>
        {
            dynamic item = ((dynamic)ns).GetItemFromID(entryId, storeId);
            // Passing false to Display opens the item without a modal dialog. Bringing the
            // inspector to the front is best effort.
            item.Display(false);
            try { item.GetInspector.Activate(); } catch { }
            return true;
        });

        /// <summary>
        /// An id whose item cannot be read is left out of the result. A repeated id simply
        /// overwrites its earlier entry.
        /// </summary>
        public Task<Dictionary<string, string>> GetNotesAsync(List<string> entryIds, string storeId) => Run(() =>
        {
            var result = new Dictionary<string, string>();
            foreach (var id in entryIds)
            {
                object item = null;
                try
                {
                    item = ((dynamic)ns).GetItemFromID(id, storeId);
                    result[id] = Format(Get(item, "Body"));
                }
                catch (Exception ex) when (!IsDisconnected(ex)) { }
                finally
                {
                    // Each item is released right away, so a long list of ids does not pile up
                    // open items.
                    try { if (item != null) Marshal.ReleaseComObject(item); }
                    catch { }
                }
            }
            return result;
        });

        public Task<ContactDetails> GetDetailsAsync(string entryId, string storeId) => Run(() =>
        {
            object item = ((dynamic)ns).GetItemFromID(entryId, storeId);
            return ReadDetails(item);
        });

        /// <summary>
        /// This reads a property by reflection-style late binding. Any failure, including a missing
        /// property, gives null instead of an exception.
        /// </summary>
        private static object Get(object item, string property)
        {
            try { return item.GetType().InvokeMember(property, BindingFlags.GetProperty, null, item, null); }
            catch { return null; }
        }

        /// <summary>
        /// This turns any property value into display text. Null and out-of-range dates become an
        /// empty string, so callers can test Length to skip a field.
        /// </summary>
        private static string Format(object value)
        {
            if (value == null) return "";

            string s = value as string;
            if (s != null) return s.Trim();

            if (value is DateTime)
            {
                var d = (DateTime)value;
                // Outlook liefert unbelegte Datumsfelder als Platzhalterdatum. Keine Fantasiewerte zeigen.
                if (d.Year < 1800 || d.Year > 4000) return "";
                // A value at midnight is shown as a date only. Otherwise the time is appended and
                // followed by " Uhr".
                return d.TimeOfDay == TimeSpan.Zero
                    ? d.ToString("d. MMMM yyyy")
                    : d.ToString("d. MMMM yyyy, HH:mm") + " Uhr";
            }
            if (value is bool) return (bool)value ? "Ja" : "Nein";

            // Mehrwertige Felder als kommagetrennten Text zeigen.
            Array array = value as Array;
            if (array != null)
            {
                var parts = new List<string>();
                foreach (object entry in array)
                {
                    string text = Format(entry);
                    if (text.Length > 0) parts.Add(text);
                }
                return string.Join(", ", parts);
            }

            return Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture).Trim();
        }

        private static ContactDetails ReadDetails(dynamic item)
        {
            Func<string, string> text = delegate (string property)
            {
                return Format(Get(item, property));
            };

            var detail = new ContactDetails();
            string name = text("FullName");
            string company = text("CompanyName");
            // The name falls back from FullName to CompanyName and then to FileAs.
            detail.Name = name.Length > 0 ? name : company.Length > 0 ? company : text("FileAs");

            var subtitle = new List<string>();
            // The company is put in the subtitle only when the full name became the title, so it
            // is never shown twice.
            foreach (string part in new[] { text("JobTitle"), name.Length > 0 ? company : "", text("Department") })
                if (part.Length > 0) subtitle.Add(part);
            detail.Subtitle = string.Join("  ·  ", subtitle);

            // The pairs array alternates between a display label and a property name. A trailing
            // element without a partner is ignored.
            Action<string, string[]> add = delegate (string title, string[] pairs)
            {
                var section = new DetailSection { Title = title };
                for (int i = 0; i + 1 < pairs.Length; i += 2)
                    section.Add(pairs[i], text(pairs[i + 1]));
                detail.Add(section);
            };

            add("Name", new[] {
                "Anrede", "Title", "Vorname", "FirstName", "Weitere Vornamen", "MiddleName",
                "Nachname", "LastName", "Namenszusatz", "Suffix", "Spitzname", "NickName",
                "Speichern unter", "FileAs"});
            add("Firma", new[] {
                "Firma", "CompanyName", "Abteilung", "Department", "Position", "JobTitle",
                "Beruf", "Profession", "Büro", "OfficeLocation",
                "Vorgesetzte(r)", "ManagerName", "Assistent(in)", "AssistantName"});
            add("Telefon und Fax", new[] {
                "Geschäftlich", "BusinessTelephoneNumber", "Geschäftlich 2", "Business2TelephoneNumber",
                "Privat", "HomeTelephoneNumber", "Privat 2", "Home2TelephoneNumber",
                "Mobil", "MobileTelephoneNumber", "Firma (Zentrale)", "CompanyMainTelephoneNumber",
                "Assistent(in)", "AssistantTelephoneNumber", "Weitere", "OtherTelephoneNumber",
                "Hauptnummer", "PrimaryTelephoneNumber", "Rückruf", "CallbackTelephoneNumber",
                "Auto", "CarTelephoneNumber", "Funkruf", "RadioTelephoneNumber",
                "Pager", "PagerNumber", "ISDN", "ISDNNumber",
                "Fax geschäftlich", "BusinessFaxNumber", "Fax privat", "HomeFaxNumber",
                "Fax weitere", "OtherFaxNumber", "Telex", "TelexNumber"});

            var mail = new DetailSection { Title = "E-Mail und Internet" };
            for (int n = 1; n <= 3; n++)
            {
                string address = text("Email" + n + "Address");
                if (address.Length == 0) continue;
                // An address starting with "/o=", or with type "EX", is an internal directory
                // address. Its display name is shown instead whenever that name is not empty.
                if (address.StartsWith("/o=", StringComparison.OrdinalIgnoreCase) ||
                    text("Email" + n + "AddressType") == "EX")
                {
                    var display = text("Email" + n + "DisplayName");
                    if (display.Length > 0) address = display;
                }
                mail.Add(n == 1 ? "E-Mail" : "E-Mail " + n, address);
            }
            mail.Add("Webseite", text("WebPage"));
            mail.Add("Webseite privat", text("PersonalHomePage"));
            mail.Add("Chat-Adresse", text("IMAddress"));
            detail.Add(mail);

            int mailingAddress = 0;
            // A missing value becomes 0 through the null check, so no address is marked. A value
            // that cannot be converted also leaves it at 0.
            try { mailingAddress = Convert.ToInt32(Get(item, "SelectedMailingAddress") ?? 0); } catch { }

            var addresses = new DetailSection { Title = "Adressen" };
            // Per these checks, a value of 2 marks the business address, 1 the home address and 3
            // the other address as the mailing address.
            addresses.Add("Geschäftlich" + (mailingAddress == 2 ? " (Postanschrift)" : ""),
                text("BusinessAddress"));
            addresses.Add("Privat" + (mailingAddress == 1 ? " (Postanschrift)" : ""),
                text("HomeAddress"));
            addresses.Add("Weitere" + (mailingAddress == 3 ? " (Postanschrift)" : ""),
                text("OtherAddress"));
            detail.Add(addresses);

            add("Persönliches", new[] {
                "Geburtstag", "Birthday", "Jahrestag", "Anniversary",
                "Partner(in)", "Spouse", "Kinder", "Children", "Hobbys", "Hobby", "Sprache", "Language"});
            add("Sonstiges", new[] {
                "Kategorien", "Categories", "Kundennummer", "CustomerID",
                "Konto", "Account", "Abrechnungsinformationen", "BillingInformation",
                "Reisekilometer", "Mileage", "Behördliche ID", "GovernmentIDNumber",
                "Organisations-ID", "OrganizationalIDNumber", "Empfohlen von", "ReferredBy",
                "Benutzer 1", "User1", "Benutzer 2", "User2", "Benutzer 3", "User3",
                "Benutzer 4", "User4", "Erstellt", "CreationTime", "Zuletzt geändert", "LastModificationTime"});

            var user = new DetailSection { Title = "Benutzerdefinierte Felder" };
            // A failure while reading properties stops the loop. The properties read so far are
            // kept, and the section is still added.
            try
            {
                dynamic props = item.UserProperties;
                int cnt = props.Count;
                for (int i = 1; i <= cnt; i++)
                {
                    dynamic p = props.Item(i);
                    string propertyName = p.Name;
                    object value = null;
                    try { value = p.Value; } catch { }
                    user.Add(propertyName, Format(value));
                }
            }
            catch { }
            detail.Add(user);

            detail.Notes = text("Body");
            detail.Photo = ReadPhoto(item);
            return detail;
        }

        private static byte[] ReadPhoto(dynamic item)
        {
            string path = null;
            try
            {
                // HasPicture has to read as the boolean true, so a failed read, which gives null,
                // also returns null.
                if (!(Get(item, "HasPicture") is bool) || !(bool)Get(item, "HasPicture")) return null;
                dynamic atts = item.Attachments;
                int n = atts.Count;
                for (int i = 1; i <= n; i++)
                {
                    dynamic att = atts.Item(i);
                    if (string.Equals((string)att.FileName, "ContactPicture.jpg",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        // The attachment can only be saved to a file, so a temporary file with a
                        // GUID name is used to avoid collisions. The finally block deletes it
                        // after reading, or after a failure.
                        path = Path.Combine(Path.GetTempPath(),
                            "EtikettenDruck-" + Guid.NewGuid().ToString("N") + ".jpg");
                        att.SaveAsFile(path);
                        return File.ReadAllBytes(path);
                    }
                }
            }
            catch { }
            finally
            {
                try { if (path != null) File.Delete(path); } catch { }
            }
            return null;
        }

        /// <summary>
        /// An array value becomes its trimmed, non-empty entries. A string is split on semicolons
        /// and commas, so "A; B,,C" becomes "A", "B" and "C".
        /// </summary>
        private static string[] ToCategories(object value)
        {
            var result = new List<string>();
            Array array = value as Array;
            if (array != null)
            {
                foreach (object entry in array)
                {
                    string text = Clean(entry);
                    if (text.Length > 0) result.Add(text);
                }
            }
            else
            {
                foreach (string text in Clean(value).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (text.Trim().Length > 0) result.Add(text.Trim());
            }
            return result.ToArray();
        }
    }
}
