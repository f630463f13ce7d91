/*
 * Holds the license state that native code reports, as init-only properties fixed once the object
 * is built: entitlement and validity flags, a session count, optional timestamps, hardware match
 * counts, integrity flags and identifying strings.
 */
namespace WELVORO.Engine.Native
{
    using System;

    /// <summary>
    /// Managed interop mirror of ama_license_status_t.
    /// </summary>
    public sealed class NativeLicenseStatus
    {
        public bool HasEntitlement { get; init; }
        public bool IsValid { get; init; }
        public bool OfflineAllowed { get; init; }
        public bool DeveloperOverrideActive { get; init; }
        public int ActiveSessions { get; init; }

        /// <summary>
        /// These three stay null unless set, so readers must handle a missing timestamp rather than
        /// a default date.
        /// </summary>
        public DateTime? IssuedAtUtc { get; init; }
        public DateTime? RefreshRequiredAtUtc { get; init; }
        public DateTime? ExpiresAtUtc { get; init; }

        public int RequiredHardwareMatches { get; init; }
        public int MatchedHardwareComponents { get; init; }

        public bool HostSignatureValid { get; init; }
        public bool DllSignatureValid { get; init; }
        public bool BuildManifestValid { get; init; }

        /// <summary>
        /// Unset string properties read as empty, never null.
        /// </summary>
        public string LicenseId { get; init; } = string.Empty;

        public string InstallationId { get; init; } = string.Empty;

        public string Edition { get; init; } = string.Empty;

        public string ErrorCode { get; init; } = string.Empty;
    }
}
