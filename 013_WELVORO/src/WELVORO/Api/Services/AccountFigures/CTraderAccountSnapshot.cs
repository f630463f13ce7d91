using System;
using System.Collections.Generic;

namespace WELVORO.Api.Services.AccountFigures
{
    /// <summary>
    /// Per-account snapshot of cTrader broker state.
    /// </summary>
    public sealed record CTraderAccountSnapshot(
        decimal Equity,
        long? MarginFree,
        IReadOnlyList<AccountOpenPosition> OpenPositions,
        IReadOnlyList<CTraderDealRecord> Deals,
        IReadOnlyList<CTraderCashFlowRecord> CashFlows,
        DateTime? AsOfUtc);
}
