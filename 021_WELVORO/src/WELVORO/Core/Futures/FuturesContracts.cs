using System;
using System.Collections.Generic;
namespace WELVORO.Core.Futures;

/// <summary>One trading day's flat actual volume (and optional open interest) for a contract.</summary>
public sealed record FuturesDailyVolume(DateOnly TradingDate, long Volume, long? OpenInterest = null);

/// <summary>
/// The trading-day series for one futures contract month.
/// </summary>
/// <param name="Symbol">Dated vendor code identifying the contract.</param>
/// <param name="ContractMonth">The contract's YYYYMM month.</param>
/// <param name="ExpirationDate">The contract's delivery date.</param>
/// <param name="Daily">The contract's per-trading-day volume series.</param>
/// <param name="RollTradingDate">Trading day this contract becomes the most-active; null if it never does.</param>
/// <param name="RollTradingDateOverride">Refined roll day for this contract's segment; null = use RollTradingDate.</param>
public sealed record FuturesContractHistory(
    string Symbol,
    int ContractMonth,
    DateOnly? ExpirationDate,
    IReadOnlyList<FuturesDailyVolume> Daily,
    DateOnly? RollTradingDate = null,
    DateOnly? RollTradingDateOverride = null);

/// <summary>One row of the schedule: the actual contract that serves bars during <c>[ActiveFromUtc, ActiveUntilUtc)</c>; null <paramref name="ActiveUntilUtc"/> = current/open segment.</summary>
public sealed record FuturesRollScheduleEntry(string Symbol, DateTime ActiveFromUtc, DateTime? ActiveUntilUtc);
