using System;
using System.Collections.Generic;

namespace WELVORO.Api.Services.AccountFigures
{
    /// <summary>
    /// Per-period starting state for one cTrader account.
    /// </summary>
    public sealed record CTraderPeriodStart(
        AccountPeriod Period,
        DateTime PeriodStartUtc,
        string Status,
        string? HedgingMode,
        string? Currency,
        decimal? InitialDepositCheckpoint,
        long? MarginFreeCheckpoint,
        decimal? EquityAtStart,
        int OpenPositionCount,
        IReadOnlyList<string> Symbols);
}
