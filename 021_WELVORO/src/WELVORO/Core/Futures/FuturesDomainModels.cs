using System.Text.Json.Serialization;

namespace WELVORO.Core.Futures;

/// <summary>Paired expiration and first-notice dates of a futures contract.</summary>
public sealed record FuturesContractDates(
    DateOnly? ExpirationDate,
    DateOnly? FirstNoticeDate);

/// <summary>One roll-calendar entry for a futures contract month.</summary>
public sealed record FuturesRollCalendarEntry(
    string Symbol,
    int ContractMonth,
    DateOnly? ExpirationDate,
    DateOnly? FirstNoticeDate,
    DateOnly RollTradingDate,
    DateTime RollTimeUtc)
{
    public bool RollDateOverridden { get; init; }

    /// <summary>
    /// Held apart from RollTradingDate, so both dates stay visible; null unless set at creation.
    /// </summary>
    public DateOnly? RuleRollTradingDate { get; init; }
}

/// <summary>
/// Resolved roll status for one futures root at an evaluation instant under
/// a <see cref="FuturesRollRule"/>.
/// </summary>
public sealed record FuturesActiveContract(
    string Root,
    FuturesRollCalendarEntry Active,
    FuturesRollCalendarEntry Next,
    FuturesRollRule Rule)
{
    /// <summary>
    /// The next roll is the active contract's own roll time, not the next contract's.
    /// </summary>
    public DateTime NextRollUtc => Active.RollTimeUtc;

    /// <summary>
    /// Null unless set at creation; init-only, so it never changes afterward.
    /// </summary>
    public DateTime? ActiveFromUtc { get; init; }
}
