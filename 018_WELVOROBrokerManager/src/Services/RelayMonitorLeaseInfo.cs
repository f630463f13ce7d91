/*
 * Describes one relay lease for monitoring: its id, optional connection identity fields and
 * subscription counts. Only LeaseId must be set.
 */
namespace WELVORO.BrokerManager.Services;

public sealed record RelayMonitorLeaseInfo
{
    public required string LeaseId { get; init; }

    public string? SharedKey { get; init; }

    public string? ProviderId { get; init; }

    public long? AccountId { get; init; }

    public bool? IsDemo { get; init; }

    public bool? MarketDataOnly { get; init; }

    public int SymbolSubscriptions { get; init; }

    public int MinuteBarSubscriptions { get; init; }
}
