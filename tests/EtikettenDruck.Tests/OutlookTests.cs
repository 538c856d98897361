/*
 * Runs OutlookService against the Outlook stub, which reads Kontakte.xml beside its DLL, so the
 * counts and names expected here come from that file. The default folder is expected to hold 12
 * contacts and the second contact folder 3, and Bergmann and Kowalski have notes longer than the
 * 255 characters that a table column holds. Each test opens its own service and disposes it. One
 * test moves the data file away for a moment, and one takes over the synchronization context, so
 * that a folder reload and the reading of notes meet in a fixed order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static EtikettenDruck.Tests.TestSupport;

namespace EtikettenDruck.Tests
{
    // Drives OutlookService through the Outlook stand-in (stubs/Outlook, data Kontakte.xml).
    public class OutlookTests
    {
        /// <summary>
        /// Folder names begin with the store's name and a backslash: the stub's FolderPath without
        /// its two leading backslashes.
        /// </summary>
        private const string Mailbox = "Postfach - Jana Albers\\";

        [Fact]
        public async Task DefaultFolderLoadsContactsOnly_ThenOnlyContactFoldersAreOffered()
        {
            using (var service = new OutlookService())
            {
                var folder = await service.GetDefaultFolderAsync();
                Assert.Equal(Mailbox + "Kontakte", folder.Name);

                var contacts = await service.LoadContactsAsync(folder, null);
                Assert.Equal(12, contacts.Count);
                Assert.DoesNotContain(contacts, c => c.LastName == "Verein");
                var bergmann = contacts.Single(c => c.LastName == "Bergmann");
                Assert.Equal("Bielefeld", bergmann.Business.City);
                // Bergmann's mailing address is his business address.
                Assert.Equal("Industriestraße 14", bergmann.Mailing.Street);
                // The categories are split from one text at commas or semicolons and trimmed.
                Assert.Equal(new[] { "Kunde", "Handwerk" }, bergmann.Categories);
                // With no address at all, the stub's SelectedMailingAddress falls back to 0, whose
                // kind is empty, so every mailing field reads as empty text.
                Assert.True(contacts.Single(c => c.LastName == "Hartmann").Mailing.IsEmpty);

                // Only folders holding contacts are offered; the mail folders of the stub data are
                // left out.
                var folders = await service.ScanFoldersAsync();
                Assert.Equal(new[] { Mailbox + "Kontakte", Mailbox + "Vereinskontakte" },
                    folders.Select(f => f.Name));
            }
        }

        [Fact]
        public async Task OtherFolderLoads_AndReconnectsAfterDisconnect()
        {
            using (var service = new OutlookService())
            {
                var folder = (await service.ScanFoldersAsync())[1];
                Assert.Equal(3, (await service.LoadContactsAsync(folder, null)).Count);

                // After a disconnect, the next load must connect again by itself.
                await service.DisconnectAsync();
                var again = await service.LoadContactsAsync(folder, null);
                Assert.Contains(again, c => c.LastName == "Brinkmann");
            }
        }

        [Fact]
        public async Task ConnectsAnewAfterTheNamespaceFailedOnce()
        {
            // Without its data file the stand-in's GetNamespace fails, as Outlook's does when the
            // profile prompt is cancelled.
            string data = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Outlook.Application).Assembly.CodeBase).LocalPath), "Kontakte.xml");
            using (var service = new OutlookService())
            {
                // The rename is undone in finally, since every later test needs the file.
                File.Move(data, data + ".weg");
                try { await Assert.ThrowsAnyAsync<Exception>(() => service.ScanFoldersAsync()); }
                finally { File.Move(data + ".weg", data); }
                // Two folders after the failure prove that the failed namespace was not kept and
                // that a new connection was made.
                Assert.Equal(2, (await service.ScanFoldersAsync()).Count);
            }
        }

        [Fact]
        public void NotesOfAFolderReloadedWhileNotesAreReadAreReadInFull()
        {
            NewDataFolder();
            using (var service = new OutlookService())
            using (var form = new MainForm(new Settings(), false, null, null, null, 0))
            {
                // A new row, as "+ Filter hinzufügen" adds it. The context is set after the
                // window and its row are built, since building them installs a context of their own.
                Call(form, "AddFilterRow", (object)null);
                SynchronizationContext before = SynchronizationContext.Current;
                var window = new PostedWork();
                SynchronizationContext.SetSynchronizationContext(window);
                try
                {
                    // The private outlook field is set so that the form uses this test's service.
                    typeof(MainForm).GetField("outlook", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, service);
                    FolderInfo folder = service.GetDefaultFolderAsync().Result;
                    // The form's load continues on the posted context, so RunUntil has to run that
                    // work before the load can finish.
                    Task load = (Task)Call(form, "LoadContactsAsync", folder, true);
                    window.RunUntil(() => load.IsCompleted);
                    // The folder's reload holds the Outlook thread while "Notizen" is chosen, so it
                    // is handed on while those notes are still being read.
                    var held = new Held();
                    // The held reload stops at its first progress report and keeps the service's
                    // thread busy.
                    Task<List<Contact>> reload = service.LoadContactsAsync(folder, held);
                    // Choosing Notizen in the filter row starts the reading of full notes while
                    // that thread is still held.
                    Get<ComboBox>(Get<List<FilterRow>>(form, "filterRows")[0], "cboField").SelectedIndex = (int)FilterField.Notes;
                    held.Go.Set();
                    // Releasing Go lets the reload finish; its contacts again have cut notes,
                    // which the form must then read in full.
                    List<Contact> reloaded = reload.Result;
                    Call(form, "SetContacts", reloaded);
                    window.RunUntil(() => reloaded.All(c => c.NotesComplete));
                    // The last name is passed as the message, so a failure names the contact whose
                    // notes stayed cut.
                    Assert.All(reloaded, c => Assert.True(c.NotesComplete, c.LastName));
                }
                finally { SynchronizationContext.SetSynchronizationContext(before); }
            }
        }

        /// <summary>Holds the Outlook thread at a load's first count until Go is set.</summary>
        private sealed class Held : IProgress<int>
        {
            public readonly ManualResetEventSlim Go = new ManualResetEventSlim();

            /// <summary>
            /// Report blocks the reporting thread until Go is set; the event stays set, so later
            /// reports pass at once.
            /// </summary>
            public void Report(int value) { Go.Wait(); }
        }

        /// <summary>The window's thread: work posted back to it runs when the test lets it.</summary>
        private sealed class PostedWork : SynchronizationContext
        {
            private readonly BlockingCollection<Action> posted = new BlockingCollection<Action>();

            /// <summary>
            /// Work is only queued, never run here, so it runs on the test's thread inside
            /// RunUntil.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { posted.Add(() => d(state)); }

            /// <summary>Runs posted work until done holds, for at most ten seconds.</summary>
            public void RunUntil(Func<bool> done)
            {
                Action work;
                // done is checked before each step, and TryTake waits at most 10 ms, so the
                // condition is checked again even when nothing is posted; after ten seconds the
                // method returns without error and the asserts report the failure.
                for (Stopwatch watch = Stopwatch.StartNew(); !done() && watch.Elapsed.TotalSeconds < 10; )
                    if (posted.TryTake(out work, 10)) work();
            }
        }

        [Fact]
        public async Task LongNotesAreIncomplete_AndAreReadInFull()
        {
            using (var service = new OutlookService())
            {
                var folder = await service.GetDefaultFolderAsync();
                var contacts = await service.LoadContactsAsync(folder, null);
                // The stub cuts notes at 255 characters, and contacts with longer notes come back
                // marked incomplete.
                var cut = contacts.Where(c => !c.NotesComplete).ToList();
                Assert.Equal(new[] { "Bergmann", "Kowalski" }, cut.Select(c => c.LastName));
                Assert.True(contacts.Single(c => c.LastName == "Demir").NotesComplete);

                // The full notes come back keyed by entry ID, and each starts with the cut text.
                var notes = await service.GetNotesAsync(cut.Select(c => c.EntryId).ToList(), folder.StoreId);
                foreach (var c in cut)
                {
                    Assert.True(notes[c.EntryId].Length > c.Notes.Length);
                    Assert.StartsWith(c.Notes, notes[c.EntryId]);
                }
            }
        }

        [Fact]
        public async Task DetailsHavePhotoNotesAndUserField_AndDisplayReachesOutlook()
        {
            using (var service = new OutlookService())
            {
                var folder = await service.GetDefaultFolderAsync();
                var id = (await service.LoadContactsAsync(folder, null)).Single(c => c.LastName == "Bergmann").EntryId;

                var details = await service.GetDetailsAsync(id, folder.StoreId);
                Assert.Equal("Klaus Bergmann", details.Name);
                // 0xFF 0xD8 begins every JPEG file, which is the format the stub saves its photo
                // in.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, details.Photo.Take(2));
                Assert.StartsWith("Stammkunde seit 2009.", details.Notes);
                // The details hold the full notes, not the 255 characters of the table column.
                Assert.True(details.Notes.Length > 255);
                var user = details.Sections.Single(s => s.Title == "Benutzerdefinierte Felder");
                Assert.Contains(user.Rows, r => r.Key == "Kundennummer" && r.Value == "K-10417");
                var addresses = details.Sections.Single(s => s.Title == "Adressen").Rows;
                // The business address comes first and is marked as the postal address, followed
                // by home and other.
                Assert.Equal(new[] { "Geschäftlich (Postanschrift)", "Privat", "Weitere" }, addresses.Select(r => r.Key));

                Assert.True(await service.DisplayAsync(id, folder.StoreId));
            }
        }

        [Fact]
        public async Task UnknownId_FolderGivesNull_DetailsFail()
        {
            using (var service = new OutlookService())
            {
                var folder = await service.GetDefaultFolderAsync();
                // Stub IDs are 24 hexadecimal digits, so "FFFF" never matches; the folder lookup
                // turns the not-found error into null, while the details pass the COMException on.
                Assert.Null(await service.TryGetFolderAsync("FFFF", folder.StoreId));
                await Assert.ThrowsAsync<COMException>(() => service.GetDetailsAsync("FFFF", folder.StoreId));
            }
        }
    }
}
