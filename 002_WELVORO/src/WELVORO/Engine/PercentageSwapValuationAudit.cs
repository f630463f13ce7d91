/*
 * Immutable record holding a percentage swap valuation policy, its account and currency, a SHA-256
 * string for the rates, event counts, a posted total and the valued events.
 */
using WELVORO.Core.Models;

namespace WELVORO.Engine;

public sealed record PercentageSwapValuationAudit
{
    public int SchemaVersion { get; init; } = 1;

    public string Revision { get; init; } = "percentage_swap_valuation_v1";

    /// <summary>
    /// Each required member must be set when the record is created; the first two keep their
    /// defaults unless set.
    /// </summary>
    public required string ExecutionAccountId { get; init; }

    public required string AccountCurrency { get; init; }

    public required PercentageSwapValuation Policy { get; init; }

    public required string SwapRatesSha256 { get; init; }

    public required int PostedEventCount { get; init; }

    public required int UnresolvedEventCount { get; init; }

    public required decimal PostedAmountAccountCurrency { get; init; }

    public required bool AccountingComplete { get; init; }

    public required IReadOnlyList<PercentageSwapValuationEvent> Events { get; init; }
}
