using WELVORO.Core.Models;

namespace WELVORO.Engine.Execution;

/// <summary>
/// Chooses when commission may be assessed without changing the commission quote itself.
/// </summary>
public enum CommissionOrderAssessmentLifecycle
{
    /// <summary>
    /// Order is zero, so a default-initialized lifecycle selects Order.
    /// </summary>
    Order = 0,
    CalendarDay = 1,
}

/// <summary>
/// Period over which commission is accumulated.
/// </summary>
public enum CommissionAccumulationPeriod
{
    /// <summary>
    /// None is zero, so a default-initialized accumulation period selects None.
    /// </summary>
    None = 0,
    CalendarDay = 1,
    CalendarMonth = 2,
}

/// <summary>
/// Scope within which commission is accumulated.
/// </summary>
public enum CommissionAccumulationScope
{
    ExecutionAccount = 0,
    Broker = 1,
}

/// <summary>
/// Whether commission is assessed per fill or per order.
/// </summary>
public enum CommissionAssessmentScope
{
    /// <summary>
    /// Fill is zero, so an unset assessment scope assesses per fill.
    /// </summary>
    Fill = 0,
    Order = 1,
}

/// <summary>
/// Quantity a commission rate is applied to.
/// </summary>
public enum CommissionBasis
{
    /// <summary>
    /// Fixed is zero, so an unset basis selects Fixed rather than a quantity- or notional-scaled
    /// basis.
    /// </summary>
    Fixed = 0,
    Quantity = 1,
    Lots = 2,
    Notional = 3,
    MillionNotional = 4,
    PercentNotional = 5,
}

/// <summary>
/// How a computed commission is rounded.
/// </summary>
public enum CommissionRounding
{
    None = 0,
    Up = 1,
    Nearest = 2,
}

/// <summary>
/// Order side a commission applies to.
/// </summary>
public enum CommissionSide
{
    /// <summary>
    /// Both is zero, so an unset side applies to buys and sells.
    /// </summary>
    Both = 0,
    Buy = 1,
    Sell = 2,
}
