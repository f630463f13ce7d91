/*
 * Immutable value pairing portfolio cash and non-cash equity with an accounting equity update.
 */
namespace WELVORO.Engine.Native;

public readonly record struct NativePortfolioAccountingObservation(
    decimal PortfolioCash,
    decimal PortfolioNonCashEquity,
    AccountingEquityUpdate EquityUpdate);
