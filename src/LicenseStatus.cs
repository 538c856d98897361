using System;

namespace EtikettenDruck
{
    /// <summary>Stages of the license status.</summary>
    public enum LicenseStage
    {
        /// <summary>Valid; no special hints.</summary>
        Ok,
        /// <summary>Valid, but shortly before expiry.</summary>
        PreWarn,
        /// <summary>Expired; still prints.</summary>
        Warn,
        /// <summary>Printing is blocked.</summary>
        Blocked,
        /// <summary>No license at all.</summary>
        NoLicense
    }

    /// <summary>Status of the license; drives print blocking.</summary>
    public sealed class LicenseStatus
    {
        public bool Licensed { get { return Stage != LicenseStage.Blocked; } }
        /// <summary>
        /// An expired license (Warn) still prints; only Blocked stops printing.
        /// </summary>
        public bool CanPrint { get { return Stage != LicenseStage.Blocked; } }
        /// <summary>
        /// A status never filled in starts as Blocked, so printing is stopped until a stage is set.
        /// </summary>
        public LicenseStage Stage = LicenseStage.Blocked;
        public string Kunde = "";
        public DateTime? GueltigBis;
        public string Reason = "";
        public string Message = "";
    }
}
