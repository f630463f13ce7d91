/*
 * Declares enums for algorithm output levels, corporate-action changes and local partial-exit
 * orders and statuses; corporate-action kinds start at 1, so zero names neither.
 */
using WELVORO.Core.MarketData;

namespace WELVORO.Core.Events;

public enum AlgoOutputLevel { Debug, Info, Warning, Error }

public enum CorporateActionMutationKind
{
    Adjusted = 1,
    Cancelled = 2
}

public enum LocalWelvoroOrderType
{
    PartialTakeProfit,
    PartialStopLoss
}

public enum LocalWelvoroOrderStatus
{
    Pending,
    TriggeredAwaitingBroker,
    Triggered,
    Cancelled,
    Rejected,
    OutcomeUnknown
}
