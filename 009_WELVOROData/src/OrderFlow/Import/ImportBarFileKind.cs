namespace WELVORO.Data.OrderFlow.Import;

/// <summary>Identifies the AMMB bar stream embedded in a cTrader export.</summary>
internal enum ImportBarFileKind
{
    /// <summary>The minute-granularity OHLCV stream.</summary>
    Minute,

    /// <summary>The second-granularity OHLCV stream.</summary>
    Second,
}
