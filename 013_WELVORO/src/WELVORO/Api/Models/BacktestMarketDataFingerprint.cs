/*
 * Describes the market data behind a backtest. The positional members give the account, range,
 * data mode and source. The init-only members carry the historical quote sidecar's figures and
 * default to empty strings, zero or null when unset.
 */
namespace WELVORO.Api.Models;

public sealed record BacktestMarketDataFingerprint(
    string AccountId,
    string AccountName,
    string AccountCurrency,
    long AccountBalanceCents,
    DateTime RangeStartUtc,
    DateTime RangeEndUtc,
    string DataMode,
    string DataSource,
    string ProviderIdentity,
    long? VersionTag)
{
    // The historical quote sidecar's figures, which the market-data provenance checks.
    public string InstrumentId { get; init; } = string.Empty;
    public string SourceLabel { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public long RecordCount { get; init; }
    public DateTime FirstTimestampUtc { get; init; }
    public DateTime LastTimestampUtc { get; init; }
    public string SourceResolution { get; init; } = string.Empty;
    public string? FileFormat { get; init; }
    /// <summary>
    /// Null means the count was not given, which is kept apart from a count of zero.
    /// </summary>
    public long? AdministrativeZeroSizeRecords { get; init; }
    public string? Schema { get; init; }
}
