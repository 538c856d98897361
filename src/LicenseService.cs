/*
 * Decides whether this workstation may print, based on a signed license file in the data folder,
 * and talks to a license portal to enroll the PC, download licenses and send heartbeats. GetStatus
 * reads the file through ReadLicense and ParseLicense, which verify an RSA SHA-256 signature over
 * the base64 data block before its key=value fields are used. It then checks machine GUID,
 * customer, lock flag and expiry, and maps the outcome to a stage. Days are counted from Now(),
 * which never goes back before the last seen time kept in the settings and in the current user's
 * registry. PullAsync validates a downloaded file the same way before replacing the local one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace EtikettenDruck
{
    /// Lizenz für diesen Arbeitsplatz: signierte Lizenzdatei im Datenordner, Abruf und Anmeldung
    /// am Lizenzportal, Lebenszeichen an das Portal.
    public sealed class LicenseService
    {
        /// <summary>
        /// Sent as the "produkt" form field and used as a path segment in the download URL built by
        /// PullAsync.
        /// </summary>
        public const string Product           = "etikettendruck";
        /// Basis-URL des Lizenzportals; überschreibbar per Umgebungsvariable oder Einstellung.
        public const string DefaultPortalBaseUrl =
            "https://lizenzportal.ellatia.io/lic";

        /// <summary>
        /// Days before expiry, inclusive, that give stage PreWarn: 14 days left is PreWarn, 15 is
        /// Ok.
        /// </summary>
        private const int    PreWarnDays = 14;
        /// Nach Ablauf bleibt das Drucken noch so viele Tage möglich.
        private const int    GraceDays   = 5;

        /// Öffentlicher Teil des Signier-Schlüssels für die Prüfung der Lizenzdatei.
        private const string PubKeyB64 =
            "BgIAAACkAABSU0ExAAgAAAEAAQAhoi4YTIT6Bs5B14N1sXSUpYDd1ahwfbcN" +
            "mpBpSjqLJ0L4GXRWnCf3bLrO4c/JCcoyvIawN2Hq2c1Lbpw/aGwFwbOu4sEm" +
            "2++tAFxyd0gOqz+tPHpWxiT7x48mHLosDLP24qPy7v3DkJC+2GQVgvAgI0gz" +
            "X76mcAN0WcqOaKMJPR6fy+0hhixWekfKAN2TN7pIzjies0xKofDwxB8qUxbM" +
            "0LqE4mu3V3fOvqifliv0w1SgCUHgmZ7/CQU/k1w1Rc6fPJEEwFejoZHtKb2s" +
            "H9skunJgJ3rPl3pj9ZdfaFCYEVjYSVz28yVHt0xJXP+EFPsEscGd2q4z3har" +
            "GqXQZjb0";

        /// <summary>
        /// Key under HKEY_CURRENT_USER that holds the second copy of the last seen time.
        /// </summary>
        const string RegistryPath = @"Software\RALRANIX\EtikettenDruck";
        /// „Letzte bekannte Uhrzeit" — steht zusätzlich in den Einstellungen; der spätere Wert zählt.
        const string RegLastSeen = "lls";
        /// <summary>
        /// One client shared by every portal call, with a 20 second timeout; a timeout ends up in
        /// the catch blocks and is worded by Describe.
        /// </summary>
        private static readonly HttpClient Http = CreateClient(TimeSpan.FromSeconds(20));

        readonly Settings settings;
        readonly string licensePath;

        public LicenseService(Settings settings)
        {
            this.settings    = settings;
            // The path is fixed here, so a changed data folder takes effect only for a new
            // instance.
            this.licensePath = Path.Combine(Settings.DataFolder, "lizenz.lic");
        }

        /// HttpClient mit der Kennung des Programms im User-Agent.
        public static HttpClient CreateClient(TimeSpan timeout)
        {
            var client = new HttpClient { Timeout = timeout };
            // TryAddWithoutValidation adds the value without parsing its format first, so a header
            // problem does not throw here.
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "EtikettenDruck/" + AppVersion());
            return client;
        }

        /// Programmversion aus der Assemblyversion (dreistellig).
        public static string AppVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return version != null ? version.ToString(3) : "0.0.0";
        }

        /// Eingetragener Kunde aus den Einstellungen.
        public string Kunde
        {
            get { return (settings.LicenseKunde ?? "").Trim(); }
        }

        public string PortalBaseUrl
        {
            get
            {
                // The environment variable wins over the setting, and the setting over the
                // default; trailing slashes are cut so later concatenation gives a single slash.
                var env = Environment.GetEnvironmentVariable("ETIKETTENDRUCK_PORTAL");
                if (!string.IsNullOrWhiteSpace(env))
                    return env.Trim().TrimEnd('/');
                var configured = (settings.LicensePortalBaseUrl ?? "").Trim().TrimEnd('/');
                return configured.Length > 0 ? configured : DefaultPortalBaseUrl;
            }
        }

        /// <summary>
        /// Reads the Windows MachineGuid from HKLM, trying the 64-bit view first so a 32-bit
        /// process still reaches the 64-bit value. The result is normalized by Clean; it is "" when
        /// neither view yields a value, and GetStatus blocks in that case.
        /// </summary>
        public static string MachineGuid()
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Default })
            {
                // Bei Fehlern (z. B. fehlende Rechte) wird die andere Registry-Sicht versucht.
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        var value = key == null ? null : key.GetValue("MachineGuid") as string;
                        if (!string.IsNullOrWhiteSpace(value))
                            return Clean(value);
                    }
                }
                catch { }
            }
            return "";
        }

        /// Lizenzstatus, berechnet mit der Uhrzeit aus Now() (die nie hinter die letzte bekannte zurückgeht).
        public LicenseStatus GetStatus()
        {
            // Now() can write a newer last seen time as a side effect; the local conversion makes
            // day counting follow the local calendar date.
            var now    = Now().ToLocalTime();
            var today  = now.Date;
            var status = new LicenseStatus();

            Dictionary<string, string> fields;
            // A non-null reason means the file is missing, unreadable, malformed or wrongly
            // signed; fields stays null then.
            var reason = ReadLicense(out fields);
            if (reason != null)
                return Block(status, reason);

            status.Kunde      = Field(fields, "kunde");
            status.GueltigBis = ParseDate(Field(fields, "gueltig_bis"));

            // PC-Bindung: die Lizenzdatei ist pro Arbeitsplatz ausgestellt.
            var actual = MachineGuid();
            // Both sides go through Clean, so braces and letter case do not matter: "{ABC-1}"
            // matches "abc-1". A missing field gives "", which never equals a non-empty actual
            // GUID.
            var licensed = Clean(Field(fields, "machineguid"));
            if (actual.Length == 0)
                return Block(status, "Die Kennung dieses PCs ist nicht lesbar.");
            if (licensed != actual)
                return Block(status, "Die Lizenz gilt für einen anderen PC.");

            // Bindung an den eingetragenen Kunden.
            if (Kunde.Length > 0 && !string.Equals(status.Kunde, Kunde, StringComparison.OrdinalIgnoreCase))
                return Block(status, string.Format("Die Lizenz ist auf „{0}“ ausgestellt (hier eingetragen: „{1}“).", status.Kunde, Kunde));

            // Only the exact value "1" locks the license; any other value or a missing field does
            // not.
            if (Field(fields, "gesperrt") == "1")
            {
                var grund = Field(fields, "sperrgrund");
                return Block(status, grund.Length > 0 ? "Die Lizenz ist gesperrt: " + grund : "Die Lizenz ist gesperrt.");
            }
            // A missing or malformed date blocks, because ParseDate returns null for anything that
            // is not yyyy-MM-dd.
            if (!status.GueltigBis.HasValue)
                return Block(status, "Die Lizenz hat kein Ablaufdatum.");

            var expiry     = status.GueltigBis.Value;
            // Whole days between the expiry date and today, with time of day ignored: expiry on
            // the 10th seen on the 3rd gives 7, seen on the 12th gives -2, so overdue is 2.
            var daysLeft   = (int)(expiry.Date - today).TotalDays;
            var overdue    = -daysLeft;                       // Tage nach Ablauf

            // Overdue 6 or more blocks; overdue 1 to 5 is the grace period with stage Warn.
            if (overdue > GraceDays)
                return Block(status, string.Format("Die Lizenz ist am {0:dd.MM.yyyy} abgelaufen.", expiry));

            if (overdue > 0)
            {
                // The expiry day does not count as overdue: overdue 1 leaves 5 days, overdue 5
                // leaves 1, which is worded as "heute".
                var left = GraceDays + 1 - overdue;          // letzter Tag eingeschlossen
                status.Stage   = LicenseStage.Warn;
                status.Reason  = string.Format("Die Lizenz ist am {0:dd.MM.yyyy} abgelaufen.", expiry);
                status.Message = string.Format("{0} Drucken ist noch {1} möglich. Bitte verlängern lassen.",
                    status.Reason, left == 1 ? "heute" : left + " Tage");
            }
            else if (daysLeft <= PreWarnDays)
            {
                // Covers daysLeft 0 to 14, so a license expiring today is PreWarn rather than
                // Warn.
                status.Stage   = LicenseStage.PreWarn;
                status.Message = daysLeft == 0
                    ? "Die Lizenz läuft heute ab. Bitte rechtzeitig verlängern lassen."
                    : string.Format("Die Lizenz läuft in {0} ab ({1:dd.MM.yyyy}). Bitte rechtzeitig verlängern lassen.",
                        daysLeft == 1 ? "einem Tag" : daysLeft + " Tagen", expiry);
            }
            else
            {
                status.Stage   = LicenseStage.Ok;
                status.Message = string.Format("Lizenz gültig bis {0:dd.MM.yyyy}.", expiry);
            }
            return status;
        }

        /// <summary>
        /// Adds a final period when missing so the appended sentence reads correctly; Kunde and
        /// GueltigBis set before the call stay in the status.
        /// </summary>
        static LicenseStatus Block(LicenseStatus status, string reason)
        {
            if (!reason.EndsWith(".") && !reason.EndsWith("!"))
                reason += ".";
            status.Stage   = LicenseStage.Blocked;
            status.Reason  = reason;
            status.Message = reason + " Das Drucken ist gesperrt.";
            return status;
        }

        /// Liest und prüft die Lizenzdatei. Gibt den Grund bei einem Fehler zurück, sonst null; nur bei
        /// Erfolg sind die Felder gesetzt.
        string ReadLicense(out Dictionary<string, string> fields)
        {
            // Cleared first so every early return leaves fields null, as the summary above
            // promises.
            fields = null;
            if (!File.Exists(licensePath))
                return "Für diesen Arbeitsplatz ist keine Lizenz hinterlegt.";
            string content;
            try { content = File.ReadAllText(licensePath); }
            catch (Exception) { return "Die Lizenzdatei ist nicht lesbar."; }
            return ParseLicense(content, out fields);
        }

        /// Prüft Inhalt einer Lizenzdatei auf Signatur und Format.
        static string ParseLicense(string content, out Dictionary<string, string> fields)
        {
            fields = null;
            // CRLF is normalized so a file saved on Windows splits into the same lines; LineValue
            // then takes the first line with each prefix.
            var lines = content.Replace("\r\n", "\n").Split('\n');
            var dataB64 = LineValue(lines, "Daten=");
            var sigB64  = LineValue(lines, "Signatur=");
            // Both the data and the signature line are required; a file lacking either is rejected
            // before any decoding.
            if (dataB64 == null || sigB64 == null)
                return "Das Format der Lizenzdatei ist ungültig.";
            byte[] data, signature;
            try
            {
                data      = Convert.FromBase64String(dataB64);
                signature = Convert.FromBase64String(sigB64);
            }
            catch (FormatException) { return "Die Lizenzdatei ist beschädigt."; }
            // The signature is checked over the decoded bytes before anything is parsed, so every
            // field comes from the signed data only.
            if (!VerifyVendorSignature(data, signature))
                return "Die Signatur der Lizenz ist ungültig.";

            // The payload is decoded as UTF-8 and split into key=value lines.
            fields = ParseFields(Encoding.UTF8.GetString(data));
            return null;
        }

        /// Zeit, mit der die Lizenz gerechnet wird: die Uhr des PCs, aber nie vor der letzten bekannten
        /// Uhrzeit. Eine neuere Uhrzeit wird als letzte bekannte festgehalten.
        DateTime Now()
        {
            var now = DateTime.UtcNow;
            // The later of the two stored times counts, so clearing only one of them does not move
            // the reference back.
            var previous = Later(ParseUtc(settings.LicenseLastSeenUtc), ParseUtc(ReadRegistry(RegLastSeen)));

            // When the clock is behind, the stored time is returned and nothing is written: stored
            // 10:00 UTC with the clock at 09:00 yields 10:00.
            if (previous.HasValue && previous.Value > now)
                return previous.Value;

            // The round-trip format "O" keeps the UTC marker, which ParseUtc reads back with
            // RoundtripKind.
            var stamp = now.ToString("O", CultureInfo.InvariantCulture);
            settings.LicenseLastSeenUtc = stamp;
            WriteRegistry(RegLastSeen, stamp);
            return now;
        }

        /// Arbeitsplatz am Portal anmelden.
        public async Task<KeyValuePair<bool, string>> EnrollAsync()
        {
            // Without a customer name the portal cannot assign the workstation, so no request is
            // sent.
            if (Kunde.Length == 0)
                return Result(false, "Bitte zuerst den Lizenznehmer eintragen.");
            try
            {
                using (var payload = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "produkt", Product },
                    { "kunde", Kunde },
                    { "machineguid", MachineGuid() },
                    { "pcname", Environment.MachineName },
                    { "version", AppVersion() },
                }))
                using (var response = await Http.PostAsync(SiblingUrl(PortalBaseUrl, "enroll.php"), payload))
                {
                    // The body is trimmed here and cut to 200 characters by Shorten before it
                    // appears in an error message.
                    var body = (await response.Content.ReadAsStringAsync()).Trim();
                    return response.IsSuccessStatusCode
                        ? Result(true, "Der Arbeitsplatz wurde bei RALRANIX angemeldet.")
                        : Result(false, string.Format("Das Lizenzportal antwortete: {0} {1}", (int)response.StatusCode, Shorten(body)));
                }
            }
            catch (Exception ex)
            {
                // Describe reports the innermost exception, and words a cancellation as a timeout.
                return Result(false, "Die Anmeldung ist fehlgeschlagen: " + Describe(ex));
            }
        }

        /// Lizenz oder Aktualisierung vom Portal holen und übernehmen.
        public async Task<KeyValuePair<bool, string>> PullAsync()
        {
            if (Kunde.Length == 0)
                return Result(false, "Bitte zuerst den Lizenznehmer eintragen.");
            try
            {
                // Path is base/product/slug__guid/lizenz.lic, built the same way as CompositeSlug
                // describes.
                var url = PortalBaseUrl + "/" + Product + "/" + CompositeSlug(Kunde, MachineGuid()) + "/lizenz.lic";
                string content;
                using (var response = await Http.GetAsync(url))
                {
                    // A 404 gets its own message because it means no license has been issued yet
                    // rather than a transport error.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                        return Result(false, "Für diesen Arbeitsplatz wurde noch keine Lizenz ausgestellt.");
                    if (!response.IsSuccessStatusCode)
                        return Result(false, string.Format("Die Lizenz ist nicht abrufbar (HTTP {0}).", (int)response.StatusCode));
                    content = await response.Content.ReadAsStringAsync();
                }

                Dictionary<string, string> fields;
                // The same signature and format check as for the local file, done before anything
                // touches disk.
                var problem = ParseLicense(content, out fields);
                if (problem != null)
                    return Result(false, "Heruntergeladene Lizenz verworfen: " + problem);
                if (Clean(Field(fields, "machineguid")) != MachineGuid())
                    return Result(false, "Heruntergeladene Lizenz verworfen: Sie gilt für einen anderen PC.");

                // Nicht zurückrollen: ist die vorhandene Datei aktueller, bleibt sie.
                Dictionary<string, string> existing;
                // The age comparison happens only when the existing file is itself valid; a
                // missing or invalid file is always replaced.
                if (ReadLicense(out existing) == null)
                {
                    var offered = ParseDate(Field(fields, "ausgestellt"));
                    var current = ParseDate(Field(existing, "ausgestellt"));
                    // Only a strictly older issue date is refused; equal dates or a missing date
                    // on either side let the download overwrite. The result is true because a
                    // valid license stays in place.
                    if (offered.HasValue && current.HasValue && offered.Value < current.Value)
                        return Result(true, "Die vorhandene Lizenz ist aktueller.");
                }

                // Creates the data folder on first use so the temporary file can be written.
                Directory.CreateDirectory(Path.GetDirectoryName(licensePath));
                var temp = licensePath + ".tmp";
                // Content goes to a .tmp file first, so a failed write leaves the existing license
                // untouched; only after that is the old file deleted and the new one moved into
                // place.
                File.WriteAllText(temp, content);
                if (File.Exists(licensePath)) File.Delete(licensePath);
                File.Move(temp, licensePath);
                return Result(true, "Lizenz übernommen.");
            }
            catch (Exception ex)
            {
                return Result(false, "Der Abruf ist fehlgeschlagen: " + Describe(ex));
            }
        }

        /// Lebenszeichen an das Portal, mit dem Zustand des letzten Aktualisierungsversuchs. Ergebnis
        /// meldet nur, ob das Lebenszeichen angenommen wurde.
        public async Task<bool> HeartbeatAsync()
        {
            if (Kunde.Length == 0)
                return false;
            try
            {
                // GetStatus also runs Now(), so a heartbeat updates the last seen time as well.
                var status = GetStatus();
                var fields = new Dictionary<string, string>
                {
                    { "produkt", Product },
                    { "kunde", Kunde },
                    { "machineguid", MachineGuid() },
                    { "pcname", Environment.MachineName },
                    { "version", AppVersion() },
                    { "gueltig_bis", status.GueltigBis.HasValue ? status.GueltigBis.Value.ToString("yyyy-MM-dd") : "" },
                    { "zustand", status.Stage.ToString() },
                };
                // Update details are sent only after an update attempt has left a state in the
                // settings.
                if (!string.IsNullOrEmpty(settings.UpdateState))
                {
                    fields["update_zustand"] = settings.UpdateState;
                    fields["update_von"]     = settings.UpdateFrom ?? "";
                    fields["update_nach"]    = settings.UpdateTo ?? "";
                    fields["update_zeit"]    = settings.UpdateTime ?? "";
                    fields["update_modus"]   = settings.UpdateModeUsed ?? "";
                    // The reason is left empty when the state is "ok" and is otherwise flattened
                    // to one line of at most 200 characters.
                    fields["update_grund"]   = settings.UpdateState == "ok" ? "" : Shorten(settings.UpdateReason ?? "");
                }
                using (var response = await Http.PostAsync(SiblingUrl(PortalBaseUrl, "heartbeat.php"), new FormUrlEncodedContent(fields)))
                {
                    if (!response.IsSuccessStatusCode)
                        return false;
                }
                // The time is stored only for an accepted heartbeat, so a failed one is due again
                // at the next HeartbeatDue check.
                settings.LastHeartbeatUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Due when no valid last time exists or at least the given hours have passed. Inside the
        /// window it is due only if the last time lies in the future: with 24 hours, last sent 10
        /// hours ago gives false, last stamped 3 hours ahead gives true.
        /// </summary>
        public bool HeartbeatDue(double hours)
        {
            var last = ParseUtc(settings.LastHeartbeatUtc);
            if (last.HasValue && (DateTime.UtcNow - last.Value).TotalHours < hours)
                return last.Value > DateTime.UtcNow;          // die Uhr ist seit dem letzten Lebenszeichen zurück
            return true;
        }

        // ----- Hilfen ---------------------------------------------------------

        static KeyValuePair<bool, string> Result(bool ok, string message)
        {
            return new KeyValuePair<bool, string>(ok, message);
        }

        /// <summary>
        /// Unwraps to the innermost exception, since HTTP errors arrive wrapped;
        /// TaskCanceledException is reported as a timeout.
        /// </summary>
        static string Describe(Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            return ex is TaskCanceledException ? "Zeitüberschreitung (keine Verbindung zum Lizenzportal)." : ex.Message;
        }

        static string Shorten(string text)
        {
            text = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // Line breaks become spaces and the text is cut after 200 characters so messages stay
            // on one line.
            return text.Length > 200 ? text.Substring(0, 200) : text;
        }

        /// Kundenordner am Portal: slug(kunde)+"__"+machineguid.
        public static string CompositeSlug(string kunde, string machineGuid)
        {
            // The GUID part is normalized by Clean, so braces and upper case in the registry value
            // do not change the folder name.
            return Slug(kunde) + "__" + Clean(machineGuid);
        }

        /// Kundenkürzel am Lizenzportal: A-Z a-z 0-9 _ -, alles andere wird zu _.
        public static string Slug(string kunde)
        {
            var sb = new StringBuilder();
            // Works on UTF-8 bytes, so each non-ASCII character turns into one underscore per
            // byte: "Müller GmbH" becomes "M__ller_GmbH". An empty or blank name gives "_".
            foreach (var b in Encoding.UTF8.GetBytes((kunde ?? "").Trim()))
            {
                bool ok = (b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') || b == '_' || b == '-';
                sb.Append(ok ? (char)b : '_');
            }
            return sb.Length > 0 ? sb.ToString() : "_";
        }

        static string Clean(string guid)
        {
            // Trims whitespace, then surrounding braces, then lowercases; null becomes "".
            return (guid ?? "").Trim().Trim('{', '}').ToLowerInvariant();
        }

        /// Aktionsdatei neben /lic/ am Lizenzportal (enroll.php, heartbeat.php).
        public static string SiblingUrl(string baseUrl, string file)
        {
            // A base ending in "/lic" loses that segment, so base/lic gives base/enroll.php; any
            // other base gets the file appended directly.
            var root = baseUrl.TrimEnd('/');
            if (root.EndsWith("/lic", StringComparison.OrdinalIgnoreCase))
                root = root.Substring(0, root.Length - 4);
            return root + "/" + file;
        }

        /// Prüft die Signatur einer Lizenzdatei gegen den im Programm hinterlegten öffentlichen Schlüssel.
        public static bool VerifyVendorSignature(byte[] data, byte[] signature)
        {
            try
            {
                // The key is stored as a CSP blob; PersistKeyInCsp false keeps the imported key
                // out of a persistent key container.
                var blob = Convert.FromBase64String(PubKeyB64);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportCspBlob(blob);
                    // PKCS#1 v1.5 with SHA-256; any exception, such as a bad blob or a signature
                    // of the wrong length, is reported as an invalid signature.
                    return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception) { return false; }
        }

        // ----- Dateiformat ----------------------------------------------------

        static string LineValue(string[] lines, string prefix)
        {
            // The prefix match is ordinal and case-sensitive, the first matching line wins, and
            // the value is trimmed; null means no line matched.
            foreach (var line in lines)
                if (line.StartsWith(prefix, StringComparison.Ordinal))
                    return line.Substring(prefix.Length).Trim();
            return null;
        }

        /// Zeilen "schlüssel=wert".
        static Dictionary<string, string> ParseFields(string payload)
        {
            // Keys compare without regard to case, a later duplicate overwrites an earlier one,
            // lines without "=" or starting with "=" are skipped, and values may themselves
            // contain "=".
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in payload.Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                dict[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return dict;
        }

        static string Field(Dictionary<string, string> fields, string name)
        {
            string value;
            // A missing key or a null dictionary both give "", which the callers treat as an
            // absent field.
            return fields != null && fields.TryGetValue(name, out value) ? value : "";
        }

        static DateTime? ParseDate(string text)
        {
            DateTime v;
            // Only the exact pattern yyyy-MM-dd is accepted; a single-digit month or day, or any
            // extra text, yields null.
            return DateTime.TryParseExact((text ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out v) ? v : (DateTime?)null;
        }

        static DateTime? ParseUtc(string text)
        {
            DateTime v;
            // Null or unparseable text gives null; a value without zone marker is taken as local
            // time and converted to UTC.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out v)
                ? v.ToUniversalTime() : (DateTime?)null;
        }

        static DateTime? Later(DateTime? a, DateTime? b)
        {
            // Returns whichever value exists, or null when neither does.
            if (!a.HasValue) return b;
            if (!b.HasValue) return a;
            return a.Value > b.Value ? a : b;
        }

        static string ReadRegistry(string name)
        {
            try
            {
                // Null when the key or value is missing or not a string, or when reading throws.
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                    return key == null ? null : key.GetValue(name) as string;
            }
            catch { return null; }
        }

        static void WriteRegistry(string name, string value)
        {
            try
            {
                // CreateSubKey creates the key if needed; errors are swallowed so the settings
                // copy still serves as last seen time.
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                    if (key != null)
                        key.SetValue(name, value);
            }
            catch { }
        }
    }
}
