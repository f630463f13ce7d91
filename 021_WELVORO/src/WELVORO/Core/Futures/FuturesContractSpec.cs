using System;
using System.Collections.Generic;

namespace WELVORO.Core.Futures
{
    /// <summary>
    /// Normalized contract specification for a single futures contract.
    /// Backend-agnostic. All numeric code uses decimal. Pin display digits via
    /// PriceDigits.
    /// </summary>
    public sealed record FuturesContractSpec
    {
        public required string ProviderId { get; init; }
        public required string Symbol { get; init; }
        public required string Exchange { get; init; }
        public required string Root { get; init; }
        public int? ContractMonth { get; init; }
        /// <summary>
        /// When null, IsExpired returns false and DaysToExpiry returns null.
        /// </summary>
        public DateOnly? ExpirationDate { get; init; }
        public DateOnly? FirstTradingDate { get; init; }
        public DateOnly? FirstNoticeDate { get; init; }
        public required decimal PointValue { get; init; }
        public required decimal TickSize { get; init; }
        /// <summary>
        /// Computed on each read, so it always follows PointValue and TickSize; e.g. PointValue 50
        /// and TickSize 0.25 give 12.50.
        /// </summary>
        public decimal TickValue => PointValue * TickSize;
        public required int PriceDigits { get; init; }
        /// <summary>
        /// Used when no currency is set.
        /// </summary>
        public string Currency { get; init; } = "USD";
        public string? Description { get; init; }
        public string? SettlementMethod { get; init; }
        public string? InstrumentType { get; init; }
        /// <summary>
        /// Defaults to an empty list, so an unset value has no tiers rather than null.
        /// </summary>
        public IReadOnlyList<FuturesTickRule> TickRules { get; init; } = [];
        public long? OpenInterest { get; init; }
        public long? Volume { get; init; }

        /// <summary>Date-granularity expiry check. Caller provides today in the contract's exchange timezone.</summary>
        public bool IsExpired(DateOnly exchangeLocalToday) =>
            ExpirationDate is { } exp && exp < exchangeLocalToday;

        /// <summary>null if no expiry; otherwise days remaining (negative if expired).</summary>
        public int? DaysToExpiry(DateOnly exchangeLocalToday) =>
            ExpirationDate is { } exp ? exp.DayNumber - exchangeLocalToday.DayNumber : null;
    }
}
