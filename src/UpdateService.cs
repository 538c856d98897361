using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace EtikettenDruck
{
    /// Neue Fassung, wie sie das Lizenzportal anbietet.
    public sealed class UpdatePackage
    {
        public Version Version;
        public string Url;
    }

    /// Fehler beim Update; die Meldung wird dem Benutzer gezeigt.
    public sealed class UpdateException : Exception
    {
        public UpdateException(string message) : base(message) { }
    }

    /// Sucht neue Fassungen am Lizenzportal, legt sie im Datenordner bereit und spielt sie beim Start ein.
    public sealed class UpdateService
    {
        // Downloads may take longer than the licence calls, so this client has its own timeout.
        private static readonly HttpClient Http = LicenseService.CreateClient(TimeSpan.FromMinutes(2));

        readonly Settings settings;
        readonly LicenseService license;

        public UpdateService(Settings settings, LicenseService license)
        {
            this.settings = settings;
            this.license  = license;
        }

        static string StagedPath { get { return Path.Combine(Settings.DataFolder, "Update", "EtikettenDruck.exe"); } }

        // The running program's file; under Mono, Process.Start runs a managed .exe with mono.
        static string ProgramPath { get { return Assembly.GetEntryAssembly().Location; } }

        static Version Current { get { return Norm(typeof(UpdateService).Assembly.GetName().Version); } }

        /// Fragt das Portal nach der neuesten Fassung; null, wenn es nichts Neueres gibt.
        public async Task<UpdatePackage> CheckAsync()
        {
            var url = LicenseService.SiblingUrl(license.PortalBaseUrl, "update.php")
                + "?produkt=" + Uri.EscapeDataString(LicenseService.Product)
                + "&version=" + Uri.EscapeDataString(LicenseService.AppVersion())
                + "&kunde=" + Uri.EscapeDataString(license.Kunde)
                + "&machineguid=" + Uri.EscapeDataString(LicenseService.MachineGuid());
            string body;
            try
            {
                using (var response = await Http.GetAsync(url))
                {
                    if (response.StatusCode == HttpStatusCode.NoContent)
                        return null;
                    if (!response.IsSuccessStatusCode)
                        throw new UpdateException(string.Format("Die Suche nach Updates ist fehlgeschlagen (HTTP {0}).", (int)response.StatusCode));
                    body = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex) when (!(ex is UpdateException))
            {
                throw new UpdateException("Die Suche nach Updates ist fehlgeschlagen: " + Innermost(ex));
            }
            string version = null, file = null;
            foreach (var raw in body.Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith("version=", StringComparison.OrdinalIgnoreCase)) version = line.Substring(8).Trim();
                if (line.StartsWith("datei=", StringComparison.OrdinalIgnoreCase)) file = line.Substring(6).Trim();
            }
            if (string.IsNullOrEmpty(version))
                return null;
            Version offered;
            if (!Version.TryParse(version, out offered) || string.IsNullOrEmpty(file))
                throw new UpdateException("Die Antwort des Lizenzportals zur Suche nach Updates ist ungültig.");
            offered = Norm(offered);
            // A version that failed before is not offered again by the automatic check.
            if (offered <= Current || offered.ToString(3) == settings.UpdateFailedVersion)
                return null;
            // A relative address is taken relative to update.php.
            return new UpdatePackage { Version = offered, Url = new Uri(new Uri(url), file).ToString() };
        }

        /// Lädt die neue Fassung in den Ordner Update; bei einem Fehler bleibt nichts bereitgelegt.
        public async Task StageAsync(UpdatePackage package)
        {
            var name = package.Version.ToString(3);
            var temp = StagedPath + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StagedPath));
                using (var response = await Http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (!response.IsSuccessStatusCode)
                        throw new UpdateException(string.Format("Version {0} ließ sich nicht laden (HTTP {1}).", name, (int)response.StatusCode));
                    using (var stream = File.Create(temp))
                        await response.Content.CopyToAsync(stream);
                }
                AssemblyName assembly;
                try { assembly = AssemblyName.GetAssemblyName(temp); }
                catch (Exception) { throw new UpdateException(string.Format("Die geladene Version {0} ist beschädigt.", name)); }
                if (assembly.Name != "EtikettenDruck" || Norm(assembly.Version) != package.Version)
                    throw new UpdateException(string.Format("Die geladene Datei ist nicht EtikettenDruck in Version {0}.", name));
                if (File.Exists(StagedPath)) File.Delete(StagedPath);
                File.Move(temp, StagedPath);
            }
            catch (Exception ex)
            {
                TryDelete(temp);
                if (ex is UpdateException) throw;
                throw new UpdateException(string.Format("Version {0} ließ sich nicht laden: {1}", name, Innermost(ex)));
            }
        }

        /// Version der bereitgelegten Fassung, wenn sie neuer ist als das laufende Programm, sonst null.
        public static Version StagedVersion()
        {
            try
            {
                if (!File.Exists(StagedPath))
                    return null;
                var staged = Norm(AssemblyName.GetAssemblyName(StagedPath).Version);
                return staged > Current ? staged : null;
            }
            catch (Exception) { return null; }
        }

        /// Ersetzt die Programmdatei durch die bereitgelegte Fassung und startet sie; die alte Datei bleibt
        /// als .alt liegen, bis die neue Fassung gestartet ist.
        public static bool ApplyStaged(Settings settings, string mode, out string error)
        {
            error = null;
            var staged = StagedVersion();
            var to = staged != null ? staged.ToString(3) : "";
            string target = null, old = null;
            bool moved = false;
            try
            {
                if (staged == null)
                    throw new UpdateException("Es ist keine neue Fassung bereitgelegt.");
                target = ProgramPath;
                old    = target + ".alt";
                if (File.Exists(old)) File.Delete(old);
                // Windows allows renaming the file of a running program, but not overwriting it.
                File.Move(target, old);
                moved = true;
                File.Copy(StagedPath, target);
                Record(settings, "applied", to, "");
                settings.UpdateModeUsed = mode;
                settings.Save();
                var start = new ProcessStartInfo(target, "--nach-update " + Process.GetCurrentProcess().Id)
                {
                    UseShellExecute  = false,
                    WorkingDirectory = Path.GetDirectoryName(target),
                };
                Process.Start(start).Dispose();
                return true;
            }
            catch (Exception ex)
            {
                error = Innermost(ex);
                if (moved)
                {
                    try
                    {
                        if (File.Exists(target)) File.Delete(target);
                        File.Move(old, target);
                    }
                    catch (Exception) { }
                }
                Record(settings, "rolledback", to, error);
                settings.UpdateModeUsed = mode;
                // The automatic check does not fetch the same version again.
                settings.UpdateFailedVersion = to;
                TryDelete(StagedPath);
                settings.Save();
                return false;
            }
        }

        /// In der neuen Fassung: wartet auf das Ende der alten, räumt alte und bereitgelegte Datei weg.
        public static void ConfirmStarted(Settings settings, int pid)
        {
            // A process that has already ended is not found, which is fine.
            try { using (var previous = Process.GetProcessById(pid)) previous.WaitForExit(15000); }
            catch (Exception) { }
            try { TryDelete(ProgramPath + ".alt"); } catch (Exception) { }
            TryDelete(StagedPath);
            settings.UpdateState  = "ok";
            settings.UpdateReason = "";
            settings.Save();
        }

        /// Hält einen Fehlschlag fest; die automatische Suche bietet diese Version dann nicht wieder an.
        public void RecordFailure(UpdatePackage package, string message)
        {
            Record(settings, "failed", package.Version.ToString(3), message);
            settings.UpdateFailedVersion = package.Version.ToString(3);
            settings.Save();
        }

        // ----- Hilfen ---------------------------------------------------------

        static void Record(Settings settings, string state, string to, string reason)
        {
            settings.UpdateState  = state;
            settings.UpdateFrom   = Current.ToString(3);
            settings.UpdateTo     = to;
            settings.UpdateTime   = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            settings.UpdateReason = reason ?? "";
        }

        /// Dreistellig, damit 1.0.1 und 1.0.1.0 gleich sind.
        static Version Norm(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        }

        static string Innermost(Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            return ex is TaskCanceledException ? "Zeitüberschreitung." : ex.Message;
        }

        static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception) { }
        }
    }
}
