namespace WELVORO.Data.OrderFlow;

/// <summary>Selects how a large-trade point classifies aggressor side.</summary>
public enum OrderFlowLargeTradeMode
{
    /// <summary>Draws one marker per observed block trade.</summary>
    Block = 0,

    /// <summary>Merges blocks printed at one price.</summary>
    Price = 1,

    /// <summary>Disambiguates only blocks whose retained bid and ask values agree.</summary>
    ConsistentBidAsk = 2,

    /// <summary>The API's names, in the same order.</summary>
    Side = Block,

    SideAggressive = Price,

    Aggressive = ConsistentBidAsk,
}
