/*
 * Holds an account state as an immutable record of decimal amounts and percentages, plus lists of
 * positions, orders, trades and per-instrument margin rows kept in a small positional record.
 */
using System.Collections.Generic;

namespace WELVORO.Api.Models
{
    public sealed record ManualForwardAccountSnapshot
    {
        public decimal StartingCash { get; init; }
        public decimal Balance { get; init; }
        public decimal Equity { get; init; }
        public decimal Margin { get; init; }
        public decimal FreeMargin { get; init; }
        public decimal MarginLevelPercent { get; init; }
        public decimal WorstMarginLevelPercent { get; init; }
        /// <summary>
        /// This is nullable, unlike the other percentages, so a missing value stays distinct from
        /// zero.
        /// </summary>
        public decimal? MaxOverallRiskPercent { get; init; }
        public bool AutoCloseEnabled { get; init; }
        public decimal AutoCloseThresholdPercent { get; init; }
        public decimal StopOutLevelPercent { get; init; }
        /// <summary>
        /// Each list defaults to an empty collection, so a snapshot built without setting it reads
        /// as empty rather than null.
        /// </summary>
        public List<ManualForwardPositionDto> Positions { get; init; } = [];
        public List<BacktestOrderDto> PendingOrders { get; init; } = [];
        public List<TradeDto> ClosedTrades { get; init; } = [];
        public List<ManualForwardInstrumentMarginDto> InstrumentMargins { get; init; } = [];
        /// <summary>Every trade of the session, open ones included, and the orders that opened and closed them.</summary>
        public List<TradeDto> Trades { get; init; } = [];
        public List<BacktestOrderDto> EntryOrders { get; init; } = [];
        public List<BacktestOrderDto> ExitOrders { get; init; } = [];
    }

    /// <summary>
    /// As a positional record, equality compares all five values, and MaxNotionalPerOrder may be
    /// null.
    /// </summary>
    public sealed record ManualForwardInstrumentMarginDto(string InstrumentClientId, string Symbol, string DisplayName, decimal MarginPerLot, decimal? MaxNotionalPerOrder);
}
