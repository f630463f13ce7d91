namespace WELVORO.Engine.Portfolio;

/// <summary>
/// Which layer of the trading-hours resolution stack resolved a (session, instrument, date) tuple.
/// Carried on <see cref="SessionTimeMapper.SessionCheckedEvent"/> so consumers can tell which
/// configuration produced a verdict.
/// </summary>
public enum TradingHoursLayer
{
    /// <summary>Layer 1: a time-zone-derived <see cref="WELVORO.Core.TradingHoursDefinition"/> was consulted.</summary>
    Definition,
    /// <summary>Layer 2: a broker <see cref="WELVORO.Engine.Brokers.MarketSchedule"/> resolved the call (it either had
    /// the date covered, or no definition was registered for this session+instrument).</summary>
    BrokerSchedule,
    /// <summary>Layer 3: the legacy <see cref="BacktestParameters.HourRanges"/> / per-instrument
    /// fallback resolved the call (neither Layer 1 nor Layer 2 had an answer).</summary>
    SimpleWindow,
    /// <summary>Layer 4: no configuration was found and the session fell through as always-open.</summary>
    AlwaysOpen,
    /// <summary>A holiday closed the session.</summary>
    Holiday
}
