/*
 * Immutable value record carrying equity, peak equity, drawdown and maximum drawdown as decimals.
 */
namespace WELVORO.Engine.Native;

public readonly record struct AccountingEquityUpdate(
    decimal Equity,
    decimal PeakEquity,
    decimal Drawdown,
    decimal MaxDrawdown);
