using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xunit;

namespace EtikettenDruck.Tests
{
    // Drives OutlookService through the Outlook stand-in (stubs/Outlook, data Kontakte.xml).
    public class OutlookTests
    {
        private const string Mailbox = "Postfach - Jana Albers\\";

        [Fact]
        public async Task Job1_DefaultFolderLoadsContactsOnly_ThenOnlyContactFoldersAreOffered()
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
                Assert.Equal("Industriestraße 14", bergmann.Mailing.Street);
                Assert.Equal(new[] { "Kunde", "Handwerk" }, bergmann.Categories);
                Assert.True(contacts.Single(c => c.LastName == "Hartmann").Mailing.IsEmpty);

                var folders = await service.ScanFoldersAsync();
                Assert.Equal(new[] { Mailbox + "Kontakte", Mailbox + "Vereinskontakte" },
                    folders.Select(f => f.Name));
            }
        }

        [Fact]
        public async Task Job3_OtherFolderLoads_AndReconnectsAfterDisconnect()
        {
            using (var service = new OutlookService())
            {
                var folder = (await service.ScanFoldersAsync())[1];
                Assert.Equal(3, (await service.LoadContactsAsync(folder, null)).Count);

                await service.DisconnectAsync();
                var again = await service.LoadContactsAsync(folder, null);
                Assert.Contains(again, c => c.LastName == "Brinkmann");
            }
        }

        [Fact]
        public async Task Job6_LongNotesAreIncomplete_AndAreReadInFull()
        {
            using (var service = new OutlookService())
            {
                var folder = await service.GetDefaultFolderAsync();
                var contacts = await service.LoadContactsAsync(folder, null);
                var cut = contacts.Where(c => !c.NotesComplete).ToList();
                Assert.Equal(new[] { "Bergmann", "Kowalski" }, cut.Select(c => c.LastName));
                Assert.True(contacts.Single(c => c.LastName == "Demir").NotesComplete);

                var notes = await service.GetNotesAsync(cut.Select(c => c.EntryId).ToList(), folder.StoreId);
                foreach (var c in cut)
                {
                    Assert.True(notes[c.EntryId].Length > c.Notes.Length);
                    Assert.StartsWith(c.Notes, notes[c.EntryId]);
                }
            }
        }

        [Fact]
        public async Task Job12_DetailsHavePhotoNotesAndUserField_AndDisplayReachesOutlook()
        {
            using (var service = new OutlookService())
            {
                var folder = await service.GetDefaultFolderAsync();
                var id = (await service.LoadContactsAsync(folder, null)).Single(c => c.LastName == "Bergmann").EntryId;

                var details = await service.GetDetailsAsync(id, folder.StoreId);
                Assert.Equal("Klaus Bergmann", details.Name);
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, details.Photo.Take(2));
                Assert.StartsWith("Stammkunde seit 2009.", details.Notes);
                Assert.True(details.Notes.Length > 255);
                var user = details.Sections.Single(s => s.Title == "Benutzerdefinierte Felder");
                Assert.Contains(user.Rows, r => r.Key == "Kundennummer" && r.Value == "K-10417");
                var addresses = details.Sections.Single(s => s.Title == "Adressen").Rows;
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
                Assert.Null(await service.TryGetFolderAsync("FFFF", folder.StoreId));
                await Assert.ThrowsAsync<COMException>(() => service.GetDetailsAsync("FFFF", folder.StoreId));
            }
        }
    }
}
