/*
 * Runs the licence and update services against a local HTTP portal on a free loopback port. The
 * constructor points the portal and data-folder environment variables into a fresh temporary
 * folder, and Dispose restores them and deletes that folder. xUnit creates a new instance for
 * every test, so each test starts with its own portal, settings and empty offer folder. The
 * "Umgebung" collection stops these tests from running in parallel with others that change the
 * same process-wide variables.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading.Tasks;
using Lizenzportal;
using Xunit;

namespace EtikettenDruck.Tests
{
    // LicenseService and UpdateService against the licence portal stand-in over loopback.
    [Collection("Umgebung")]
    public sealed class PortalTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "portal-" + Guid.NewGuid().ToString("N"));
        readonly string offers;
        /// <summary>
        /// The previous values are kept so Dispose can put them back; a null value removes the
        /// variable again.
        /// </summary>
        readonly string oldPortal = Environment.GetEnvironmentVariable("ETIKETTENDRUCK_PORTAL");
        readonly string oldData = Environment.GetEnvironmentVariable("ETIKETTENDRUCK_DATEN");
        readonly ErsatzPortal portal = new ErsatzPortal();
        readonly Settings settings = new Settings { LicenseKunde = "Muster GmbH" };
        readonly UpdateService updates;

        public PortalTests()
        {
            offers = Path.Combine(root, "angebot");
            Directory.CreateDirectory(offers);
            // Port 0 lets the OS pick a free port, and the listener is stopped again so the portal
            // can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            portal.Start("http://127.0.0.1:" + port + "/", offers);
            Environment.SetEnvironmentVariable("ETIKETTENDRUCK_PORTAL", "http://127.0.0.1:" + port + "/lic");
            Environment.SetEnvironmentVariable("ETIKETTENDRUCK_DATEN", Path.Combine(root, "daten"));
            // The update service and its licence service share one Settings object, so state
            // recorded by one is seen by the other and by the tests.
            updates = new UpdateService(settings, new LicenseService(settings));
        }

        public void Dispose()
        {
            portal.Stop();
            Environment.SetEnvironmentVariable("ETIKETTENDRUCK_PORTAL", oldPortal);
            Environment.SetEnvironmentVariable("ETIKETTENDRUCK_DATEN", oldData);
            try { Directory.Delete(root, true); } catch (Exception) { }
        }

        // An EtikettenDruck assembly of the given version, saved as an offered file.
        void Offer(string fileVersion, string assemblyVersion)
        {
            // The version in the file name and the assembly's own version are set separately, so a
            // test can offer a file whose name and contents disagree.
            var name = new AssemblyName("EtikettenDruck") { Version = new Version(assemblyVersion) };
            var file = "EtikettenDruck-" + fileVersion + ".exe";
            var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, offers);
            builder.DefineDynamicModule("EtikettenDruck", file);
            builder.Save(file);
        }

        [Fact]
        public async Task LicenceRequestsAreRefused()
        {
            var license = new LicenseService(settings);
            var enroll = await license.EnrollAsync();
            Assert.False(enroll.Key);
            // Key is the success flag and Value carries the message, which here must include the
            // HTTP status.
            Assert.Contains("403", enroll.Value);
            var pull = await license.PullAsync();
            Assert.False(pull.Key);
            Assert.Equal("Für diesen Arbeitsplatz wurde noch keine Lizenz ausgestellt.", pull.Value);
            Assert.False(await license.HeartbeatAsync());
            Assert.Equal(LicenseStage.Blocked, license.GetStatus().Stage);
            Assert.False(File.Exists(Path.Combine(Settings.DataFolder, "lizenz.lic")));
        }

        [Fact]
        public async Task HigherVersionIsFoundAndStaged()
        {
            Offer("1.0.1", "1.0.1.0");
            var package = await updates.CheckAsync();
            // Version(1, 0, 1) has no revision part, so this only matches a three-part version
            // like the one in the file name, not the four-part assembly version 1.0.1.0.
            Assert.Equal(new Version(1, 0, 1), package.Version);
            await updates.StageAsync(package);
            Assert.Equal(new Version(1, 0, 1), UpdateService.StagedVersion());
        }

        [Fact]
        public async Task NothingNewerGivesNull()
        {
            Offer("1.0.0", "1.0.0.0");
            Assert.Null(await updates.CheckAsync());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("1.0.1.0")]
        public async Task BadDownloadStagesNothing(string assemblyVersion)
        {
            if (assemblyVersion == null)
                File.WriteAllText(Path.Combine(offers, "EtikettenDruck-1.0.2.exe"), "kein Programm");
            else
                Offer("1.0.2", assemblyVersion);
            var package = await updates.CheckAsync();
            await Assert.ThrowsAsync<UpdateException>(() => updates.StageAsync(package));
            Assert.Null(UpdateService.StagedVersion());
            Assert.Empty(Directory.GetFiles(Path.Combine(Settings.DataFolder, "Update")));
        }

        [Fact]
        public async Task FailedVersionIsNotOfferedAgain()
        {
            Offer("1.0.1", "1.0.1.0");
            updates.RecordFailure(await updates.CheckAsync(), "kaputt");
            Assert.Equal("failed", settings.UpdateState);
            // The same file is still offered, but the version recorded as failed is skipped.
            Assert.Null(await updates.CheckAsync());
        }

        [Fact]
        public void RefreshAtStartStagesAnOfferedUpdate()
        {
            Offer("1.0.1", "1.0.1.0");
            // The settings are saved first so the separately started program can read them before
            // it writes its check report.
            settings.Save();
            var check = Path.Combine(root, "pruefung.txt");
            TestSupport.RunProgram("--demo", "--pruefung", check);
            Assert.Contains("bereitliegend: 1.0.1", File.ReadAllText(check));
        }

        [Fact]
        public async Task ConfirmRemovesStagedFile()
        {
            Offer("1.0.1", "1.0.1.0");
            await updates.StageAsync(await updates.CheckAsync());
            UpdateService.ConfirmStarted(settings, -1);
            Assert.Null(UpdateService.StagedVersion());
            Assert.Equal("ok", settings.UpdateState);
        }
    }
}
