/*
 * Describes the work of one repair job. The service passes the whole request unchanged to its
 * repair and verify delegates, and the job store keeps it with each job row.
 */
namespace WELVORO.Api.Services;

/// <summary>A queued history repair: which venue account and symbol, at which resolution, over which UTC range.</summary>
public sealed class MarketDataRepairRequest
{
    public string ProviderId { get; init; } = string.Empty;
    public string AccountKey { get; init; } = string.Empty;
    public string EndpointIdentity { get; init; } = string.Empty;
    /// <summary>
    /// The request names its account in three ways: the provider plus AccountKey, this numeric id,
    /// and an optional AccountCode.
    /// </summary>
    public long AccountId { get; init; }
    public long? CredentialCacheAccountId { get; init; }
    public string? AccountCode { get; init; }
    public string? ProfileId { get; init; }
    public bool IsDemo { get; init; }
    public bool EnableExtendedHours { get; init; }
    public string? HistoricalAdjustmentMode { get; init; }
    public string ArchiveKey { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public string HistoricalSymbol { get; init; } = string.Empty;
    public string Resolution { get; init; } = string.Empty;
    public string DataKind { get; init; } = string.Empty;
    public string Feed { get; init; } = string.Empty;
    public string SessionPolicy { get; init; } = string.Empty;
    /// <summary>
    /// StartUtc and EndUtc bound the UTC range that the repair delegate fills and the verify
    /// delegate then checks.
    /// </summary>
    public DateTime StartUtc { get; init; }
    public DateTime EndUtc { get; init; }
}
