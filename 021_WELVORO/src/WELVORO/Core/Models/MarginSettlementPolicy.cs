/*
 * Margin totalling modes and liquidation policies; explicit numbers keep their values stable under
 * reordering.
 */
namespace WELVORO.Core.Models;

public enum TotalMarginCalculationMode
{
    Max = 0,
    Sum = 1,
    Net = 2
}

public enum MarginLiquidationPolicy
{
    None = 0,
    FullPositionLargestMargin = 1,
    SmartStopOutLargestMargin = 2
}
