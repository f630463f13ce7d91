/*
 * Data shapes for a named, versioned cohort spanning a UTC range, listing per-symbol windows that
 * each carry a security identity and a quote availability.
 */
namespace WELVORO.Massive;

/// <summary>
/// Quote availability defaults to "Available", with a null reason.
/// </summary>
public sealed record MassiveArchiveSecurityWindow(
    string Symbol,
    DateTime FromUtc,
    DateTime ToUtc,
    string SecurityIdentity,
    string QuoteAvailability = "Available",
    string? UnavailableReason = null);

public sealed class MassiveArchiveCohort
{
    public int Version { get; set; } = 1;
    public string Name { get; set; } = "";
    public bool CompleteMembership { get; set; }
    public DateTime FromUtc { get; set; }
    public DateTime ToUtc { get; set; }
    public MassiveArchiveSecurityWindow[] Windows { get; set; } = [];
}
