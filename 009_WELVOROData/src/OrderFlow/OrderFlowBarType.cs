namespace WELVORO.Data.OrderFlow;

/// <summary>Selects which dimension defines each order-flow bar.</summary>
public enum OrderFlowBarType
{
    /// <summary>Aggregates observations across a fixed UTC interval.</summary>
    Time = 0,

    /// <summary>Aggregates directional volume until its sponsor traded value advances.</summary>
    Delta = 1,

    /// <summary>Aggregates a fixed number of traded observations.</summary>
    Tick = 2,

    /// <summary>The name the API's query reads for delta bars.</summary>
    Volume = Delta,
}
