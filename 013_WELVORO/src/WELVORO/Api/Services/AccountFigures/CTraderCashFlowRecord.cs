using System;

namespace WELVORO.Api.Services.AccountFigures;

/// <summary>
/// A recorded non-trading cash movement (deposit or withdrawal).
/// </summary>
public sealed record CTraderCashFlowRecord(
    long BalanceOperationId,
    DateTime TimeUtc,
    decimal Amount,
    decimal Balance,
    long BalanceVersion);
