/*
 * Holds one corporate action's ledger record as an immutable value. Required members must be set
 * in an object initializer, and the other members default to empty strings, zero or null. Because
 * it is a record, equality compares the members by value.
 */
using WELVORO.Core.Models;
using System.Collections.Immutable;

namespace WELVORO.Engine.CorporateActions;

public sealed record CorporateActionLedgerEntry
{
    public required string ActionId { get; init; }

    public required string ActionType { get; init; }

    public required string PolicyVersion { get; init; }

    public required Symbol Symbol { get; init; }

    public required string ExecutionAccountId { get; init; }

    public required string ActionSourceLabel { get; init; }

    public required string ActionSourceSha256 { get; init; }

    public string PositionIdentity { get; init; } = string.Empty;

    public required DateTime EffectiveAtUtc { get; init; }

    public DateTime? PostedAtUtc { get; init; }

    public decimal SignedEntitledQuantity { get; init; }

    public decimal SourceAmount { get; init; }

    /// <summary>
    /// Like the other optional strings, this starts as an empty string rather than null when it is
    /// not set.
    /// </summary>
    public string SourceCurrency { get; init; } = string.Empty;

    public decimal AccountAmount { get; init; }

    public decimal ReportingAmount { get; init; }

    public decimal? SplitFrom { get; init; }

    public decimal? SplitTo { get; init; }

    public string SplitTargetType { get; init; } = string.Empty;

    public string SplitMutationKind { get; init; } = string.Empty;

    /// <summary>
    /// The before and after quantity and price pairs are nullable, so an unset value stays distinct
    /// from a real zero.
    /// </summary>
    public decimal? QuantityBefore { get; init; }

    public decimal? QuantityAfter { get; init; }

    public decimal? PriceBefore { get; init; }

    public decimal? PriceAfter { get; init; }
}
