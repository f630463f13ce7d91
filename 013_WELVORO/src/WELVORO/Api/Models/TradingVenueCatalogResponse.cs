/*
 * Describes the trading venues. Each entry carries one boolean flag per capability plus a separate
 * capability list. The catalog also repeats the venue ids grouped by capability and stamps the
 * time it was retrieved, so a caller can choose a venue without scanning every entry.
 */
namespace WELVORO.Api.Models;

/// <summary>The trading venues and, per capability, the ids of the venues that offer it.</summary>
public sealed record TradingVenueCatalogResponse
{
    public DateTime RetrievedAtUtc { get; init; }
    public List<string> BrokerProviderIds { get; init; } = [];
    public List<string> LiveDataFeedProviderIds { get; init; } = [];
    public List<string> HistoricalProviderIds { get; init; } = [];
    public List<string> HistoricalBackfillProviderIds { get; init; } = [];
    public List<string> BacktestDataFeedProviderIds { get; init; } = [];
    public List<string> OptimizationDataFeedProviderIds { get; init; } = [];
    public List<TradingVenueCatalogEntry> Venues { get; init; } = [];
}

public sealed record TradingVenueCatalogEntry
{
    public required string ProviderId { get; init; }
    public required string DisplayName { get; init; }
    public bool IsEnabled { get; init; }
    public bool SupportsBrokerSessions { get; init; }
    public bool SupportsLiveDataFeed { get; init; }
    public bool SupportsHistoricalData { get; init; }
    public bool SupportsHistoricalBackfill { get; init; }
    public bool SupportsBacktestDataFeed { get; init; }
    public bool SupportsOptimizationDataFeed { get; init; }
    public List<VenueCapability> Capabilities { get; init; } = [];

    /// <summary>
    /// Searches only the Capabilities list and does not look at the boolean Supports flags. A venue
    /// must list Screener here for this check to return true.
    /// </summary>
    public bool Supports(VenueCapability capability) => Capabilities.Contains(capability);
}

/// <summary>
/// Screener is the only value of this enum; the other capabilities are carried as the boolean flags
/// on each entry.
/// </summary>
public enum VenueCapability
{
    Screener
}
