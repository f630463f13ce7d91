/*
 * Describes one instrument's contract and trading rules for the API: sizing limits and steps,
 * price precision, a trading window and trading days, and nullable futures fields such as expiry,
 * tick value, margins and settlement.
 */
namespace WELVORO.Api.Models;

/// <summary>The merged view of an instrument's properties on the wire; times are "HH:mm" UTC, dates "yyyy-MM-dd".</summary>
public sealed record InstrumentPropertiesDto
{
    public string Market { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public string SecurityType { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string QuoteCurrency { get; init; } = string.Empty;
    /// <summary>
    /// The decimal members default to zero, so an unset value reads as zero, not as missing.
    /// </summary>
    public decimal ContractMultiplier { get; init; }
    public decimal MinimumPriceVariation { get; init; }
    public decimal LotSize { get; init; }
    public int PipPosition { get; init; }
    public int Digits { get; init; }
    public decimal MinVolume { get; init; }
    public decimal VolumeStepLots { get; init; }
    public decimal MaxVolume { get; init; }
    public decimal StepVolume { get; init; }
    public string? MarketOpenUtc { get; init; }
    public string? MarketCloseUtc { get; init; }
    /// <summary>
    /// Starts as an empty array, not null.
    /// </summary>
    public int[] TradingDays { get; init; } = [];
    public decimal TypicalSpread { get; init; }
    public string? TradingHoursDefinitionId { get; init; }
    public string? Exchange { get; init; }
    public string? RootSymbol { get; init; }
    public int? ContractMonth { get; init; }
    /// <summary>
    /// Held as a date string rather than a DateOnly, so it has to be parsed before any date
    /// arithmetic.
    /// </summary>
    public string? ExpirationDate { get; init; }
    public decimal? TickValue { get; init; }
    public decimal? InitialMarginPerContract { get; init; }
    public decimal? MaintenanceMarginPerContract { get; init; }
    public string? SettlementMethod { get; init; }
}
