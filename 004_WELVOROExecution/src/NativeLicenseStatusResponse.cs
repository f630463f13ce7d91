/*
 * Flat snapshot of license state: separate enabled, activated and valid flags, identity and timing
 * fields, signature checks, hardware match counts, entitled features and numeric limits. Nullable
 * fields stay null when not reported. The string status, integrity status and collections start
 * non-null, so readers need no null checks on them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVORO.Execution;

public sealed class NativeLicenseStatusResponse
{
    public bool Enabled { get; set; }
    public bool Activated { get; set; }
    public bool Valid { get; set; }
    public bool OfflineAllowed { get; set; }
    public bool DeveloperOverrideActive { get; set; }
    public string Status { get; set; } = string.Empty;
    public string IntegrityStatus { get; set; } = LicenseIntegrityStatuses.Unknown;
    public string? LicenseId { get; set; }
    public string? InstallationId { get; set; }
    public string? InstallationName { get; set; }
    public string? SeatId { get; set; }
    public string? Edition { get; set; }
    public string? ProductId { get; set; }
    public string? KeyId { get; set; }
    public string? ErrorCode { get; set; }
    public string? Error { get; set; }
    public DateTime? IssuedAtUtc { get; set; }
    public DateTime? RefreshRequiredAtUtc { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public DateTime? OnlineValidUntilUtc { get; set; }
    public string? DenialCode { get; set; }
    public string? AccountUrl { get; set; }
    /// <summary>
    /// These counts are nullable so that an unreported value stays null instead of reading as zero.
    /// </summary>
    public int? OfflineDaysRemaining { get; set; }
    public int? RequiredHardwareMatches { get; set; }
    public int? MatchedHardwareComponents { get; set; }
    public int? TotalHardwareComponents { get; set; }
    public bool HostSignatureValid { get; set; }
    public bool DllSignatureValid { get; set; }
    public bool BuildManifestValid { get; set; }
    public string? HostSignerThumbprint { get; set; }
    public string? DllSignerThumbprint { get; set; }
    public List<string> EntitledFeatures { get; set; } = new();
    /// <summary>
    /// Keys compare ignoring case, so "Seats" and "seats" address one entry in a dictionary built
    /// by this initializer.
    /// </summary>
    public Dictionary<string, int> Limits { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<LicenseHardwareComponentStatus> HardwareComponents { get; set; } = new();
}
