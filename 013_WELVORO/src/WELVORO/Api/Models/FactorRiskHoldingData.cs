/*
 * Immutable record for one holding: instrument identity, quantity and value figures, combo and leg
 * details, and any factor proxy applied. The alias pins DateOnly to the System type used by
 * Expiration. HistoricalSource only returns ProxySource and is left out of JSON, so serialized
 * output carries that value once, under ProxySource.
 */
using DateOnly = System.DateOnly;

namespace WELVORO.Api.Models;

/// <summary>Holding data for factor-risk requests.</summary>
public sealed record FactorRiskHoldingData
{
    public string? EasyToBorrow { get; init; }
    public string? UnderlyingComboKey { get; init; }
    /// <summary>
    /// ConId is a non-nullable long, so an unset record holds 0 here, while the other identifiers
    /// stay null.
    /// </summary>
    public long ConId { get; init; }
    public string? LegRole { get; init; }
    public string? CanonicalInstrumentKey { get; init; }
    public string? Symbol { get; init; }
    public string? Currency { get; init; }
    /// <summary>
    /// Null in these numeric fields means the value is absent, not zero.
    /// </summary>
    public decimal? Quantity { get; init; }
    public decimal? MarketValue { get; init; }
    public decimal? UnrealizedPnl { get; init; }
    public DateTime? LastUpdatedUtc { get; init; }
    public string? Venue { get; init; }
    public decimal? CurrentPriceBase { get; init; }
    public decimal? WeightOfEquity { get; init; }
    public DateOnly? Expiration { get; init; }
    public string? RefreshState { get; init; }
    public string? AssetClass { get; init; }
    public string? ComboKind { get; init; }
    public FactorRiskProxyDefinition? FactorProxy { get; init; }
    /// <summary>
    /// ProxyApplied defaults to false, and nothing in this record ties it to FactorProxy or
    /// ProxySource being set.
    /// </summary>
    public bool ProxyApplied { get; init; }
    public string? ProxySource { get; init; }
    /// <summary>The source a holding's history is read from: the name the liquidity checks read ProxySource under.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? HistoricalSource => ProxySource;
    /// <summary>
    /// AccountKey is nullable, so a holding can exist without an account link.
    /// </summary>
    public string? AccountKey { get; init; }
}
