namespace WELVORO.Data.MarketDepth;

/// <summary>Exact cTrader depth side values persisted in AMMD.</summary>
public enum MarketDepthSide : byte
{
    /// <summary>Bid side.</summary>
    Bid = 0,

    /// <summary>Ask side.</summary>
    Ask = 1,
}
