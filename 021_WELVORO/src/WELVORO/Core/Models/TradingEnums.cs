/*
 * Order and trade enumerations; only intent, submission source and quantity unit pin their numeric
 * values explicitly.
 */
namespace WELVORO.Core.Models;

public enum OrderType
{
    Market,
    Limit,
    Stop,
    StopLimit
}

public enum OrderDirection
{
    Buy,
    Sell
}

public enum OrderStatus
{
    Pending,
    Submitted,
    Triggered,
    PartiallyFilled,
    Filled,
    Cancelled,
    Rejected,
    Expired,
    /// <summary>
    /// Declared after Expired, New takes value 8, then Failed 9 and Cancelling 10.
    /// </summary>
    New,
    Failed,
    Cancelling
}

public enum OrderIntent
{
    Entry = 0,
    Exit = 1,
    ReduceOnly = 2,
}

public enum OrderSubmissionSource
{
    Algorithm = 0,
    Manual = 1,
    BrokerRecovery = 2,
}

public enum OrderQuantityUnit
{
    Lots = 0,
    Shares = 1,
    Contracts = 2,
    Units = 3,
}

public enum TradeDirection
{
    Long,
    Short
}
