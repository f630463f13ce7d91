namespace WELVORO.Api.Models;

/// <summary>
/// Value equality over every member lets runs be matched; VersionTag may be null.
/// </summary>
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
    long? VersionTag);
