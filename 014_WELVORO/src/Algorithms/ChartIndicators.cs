namespace WELVORO.Algorithms;

/// <summary>
/// Explicit calendar boundaries for a session-anchored plugin indicator. Host and
/// engine adapters provide market/account session semantics; algorithms request
/// logical session sets instead of comparing UTC dates.
/// </summary>
public interface IPluginIndicatorSessionCalendar
{
    /// <summary>Stable key for the logical session containing the UTC timestamp.</summary>
    DateTime GetSessionKeyUtc(DateTime timestampUtc);

    /// <summary>UTC end of the logical session containing the UTC timestamp.</summary>
    DateTime GetSessionEndUtc(DateTime timestampUtc);
}

/// <summary>
/// Incremental calculation state attached to one displayed plugin-indicator series.
/// Implementations must retain only bounded state and must not recalculate or retain
/// the complete raw or displayed timeframe history.
/// </summary>
public interface IChartIndicatorStream
{
    /// <summary>
    /// Every completed source bar reaches OnSourceBar before OnDisplayBar runs for its aggregate,
    /// and state must stay bounded.
    /// </summary>
    PluginIndicatorSeriesMetadata Metadata { get; }

    /// <summary>Applies a completed source bar before its display aggregate completes.</summary>
    void OnSourceBar(PluginIndicatorBar sourceBar);

    /// <summary>Calculates the displayed point for a completed display bar.</summary>
    PluginIndicatorSample OnDisplayBar(PluginIndicatorBar displayBar);
}
