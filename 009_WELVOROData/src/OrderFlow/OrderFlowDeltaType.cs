namespace WELVORO.Data.OrderFlow;

/// <summary>Selects the typed sponsor traded value whose advances close delta bars.</summary>
public enum OrderFlowDeltaType
{
    /// <summary>Uses each print's nearest retained bid or ask at the sponsor symbol's measured point size.</summary>
    BidAsk = 0,

    /// <summary>Uses cTrader's typed uptick/downtick classification.</summary>
    UpDownTick = 1,

    /// <summary>The API's names: volume delta is the bid/ask delta, contracts delta the up/down-tick one.</summary>
    Volume = BidAsk,

    Contracts = UpDownTick,
}
