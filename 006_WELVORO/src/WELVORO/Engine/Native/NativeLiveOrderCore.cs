// Purpose: Represent shared deterministic live-order request-shape contracts through the native ABI.
// Owns: ABI-facing live-order intent, kind, route, and side enums.

namespace WELVORO.Engine.Native
{
    public enum NativeLiveOrderIntent
    {
        Entry = 0,
        Exit = 1,
        ReduceOnly = 2
    }

    public enum NativeLiveOrderKind
    {
        Market = 0,
        Limit = 1,
        Stop = 2,
        StopLimit = 3
    }

    /// <summary>
    /// Numbering starts at 1, so zero is not a valid route.
    /// </summary>
    public enum NativeLiveOrderRoute
    {
        Market = 1,
        Pending = 2,
        TimeInForce = 3
    }

    public enum NativeLiveOrderSide
    {
        Buy = 0,
        Sell = 1
    }
}
