namespace WELVORO.Data.Consolidation;

/// <summary>
/// Identifies the timestamp-alignment convention used by a period consolidator.
/// </summary>
public enum BarPeriodAlignmentMode
{
    /// <summary>Align to UTC midnight.</summary>
    UtcMidnight,

    /// <summary>Align to a fixed exchange-session start.</summary>
    FixedSessionStart,

    /// <summary>Align to the current cTrader US DST session calendar.</summary>
    CTraderUsDst,

    /// <summary>Align to a local daily session open.</summary>
    LocalSessionOpen,

    /// <summary>Align to the New York equity trading calendar.</summary>
    NewYorkEquityCalendar,

    /// <summary>Align to the simulator's authored cTrader trading calendar.</summary>
    CTraderTradingCalendar,
}
