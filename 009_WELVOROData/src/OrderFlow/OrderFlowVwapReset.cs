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

    /// <summary>The API's name for a reset at each trading day's session.</summary>
    Daily = Session,

    /// <summary>No reset: the VWAP runs from the start of the data.</summary>
    Never = 3,
}
