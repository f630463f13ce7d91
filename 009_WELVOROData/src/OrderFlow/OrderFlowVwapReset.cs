namespace WELVORO.Data.OrderFlow;

/// <summary>Selects the authored calendar horizon at which order-flow VWAP resets.</summary>
public enum OrderFlowVwapReset
{
    /// <summary>Starts a new VWAP accumulation at each trading session.</summary>
    Session = 0,

    /// <summary>Starts a new VWAP accumulation at each calendar week.</summary>
    Week = 1,

    /// <summary>Starts a new VWAP accumulation at each calendar month.</summary>
    Month = 2,
}
