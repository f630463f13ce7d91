using System;

namespace WELVORO.Api.Services.AccountFigures;

/// <summary>
/// A recorded cTrader deal (execution), with its close-position detail when the deal closed a position.
/// </summary>
public sealed record CTraderDealRecord(
    long DealId,
    long PositionId,
    long SymbolId,
    string? Symbol,
    string Side,
    long Volume,
    decimal ExecutionPrice,
    DateTime ExecutionTimeUtc,
    CTraderClosingDetail? ClosingDetail);
