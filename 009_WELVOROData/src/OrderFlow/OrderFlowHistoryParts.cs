namespace WELVORO.Data.OrderFlow;

/// <summary>Independently selectable historical order-flow sections.</summary>
[Flags]
public enum OrderFlowHistoryParts
{
    /// <summary>No section is emitted.</summary>
    None = 0,

    /// <summary>Aggregated trade bars.</summary>
    Bars = 1 << 0,

    /// <summary>Future retained historical-depth snapshots; reserved and never synthesized from quote bars.</summary>
    Depth = 1 << 1,

    /// <summary>Threshold-selected large-trade observations.</summary>
    LargeTrades = 1 << 2,

    /// <summary>Calendar-session boundaries.</summary>
    Sessions = 1 << 3,

    /// <summary>The API's name for the bid/ask footprint bars.</summary>
    BidAsk = Bars,
}
