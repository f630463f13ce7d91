/*
 * Holds one corporate action applied to a position as plain properties, with no logic. Amounts
 * appear in source, account and reporting form, but only SourceCurrency is stored in this type.
 */
namespace WELVORO.Api.Models;

/// <summary>A corporate action applied to a position during a backtest, as its result carries it.</summary>
public sealed class CorporateActionLedgerEntryDto
{
    public string ActionId { get; init; } = string.Empty;
    public string ActionType { get; init; } = string.Empty;
    public string PolicyVersion { get; init; } = string.Empty;
    public string InstrumentId { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public string ExecutionAccountId { get; init; } = string.Empty;
    public string ActionSourceLabel { get; init; } = string.Empty;
    public string ActionSourceSha256 { get; init; } = string.Empty;
    public string PositionIdentity { get; init; } = string.Empty;
    public DateTime EffectiveAtUtc { get; init; }
    public DateTime? PostedAtUtc { get; init; }
    /// <summary>
    /// The quantity is signed, so its sign is kept, not normalized.
    /// </summary>
    public decimal SignedEntitledQuantity { get; init; }
    public decimal SourceAmount { get; init; }
    public string SourceCurrency { get; init; } = string.Empty;
    public decimal AccountAmount { get; init; }
    public decimal ReportingAmount { get; init; }
    /// <summary>
    /// The split numbers and the before/after pairs are nullable, while SplitTargetType and
    /// SplitMutationKind default to empty strings, so code must check both kinds of empty.
    /// </summary>
    public decimal? SplitFrom { get; init; }
    public decimal? SplitTo { get; init; }
    public string SplitTargetType { get; init; } = string.Empty;
    public string SplitMutationKind { get; init; } = string.Empty;
    public decimal? QuantityBefore { get; init; }
    public decimal? QuantityAfter { get; init; }
    public decimal? PriceBefore { get; init; }
    public decimal? PriceAfter { get; init; }
}
