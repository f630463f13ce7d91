/*
 * Holds per-symbol roll settings, where the contract month, roll date and offset may each be
 * absent.
 */
namespace WELVORO.Core.Futures;

public sealed record FuturesContractRollOverride(
    string Symbol,
    int? ContractMonth,
    DateOnly? RollTradingDate,
    decimal? Offset);
