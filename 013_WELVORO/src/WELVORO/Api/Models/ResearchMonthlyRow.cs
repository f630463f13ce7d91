/*
 * Return and trade-count row keyed by a string Year, with gross profits and losses as
 * TradeStatsPeriodPnl.
 */
namespace WELVORO.Api.Models;

public sealed record ResearchMonthlyRow(
    string Year,
    decimal ReturnsMonthlyTotal,
    int TotalTrades,
    decimal AverageReturnsMonthly,
    decimal AnnualizedReturns,
    TradeStatsPeriodPnl GrossProfits,
    TradeStatsPeriodPnl GrossLosses);
