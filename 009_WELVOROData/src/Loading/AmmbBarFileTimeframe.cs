namespace WELVORO.Data.Loading;

/// <summary>Enumerates timeframe-encoding values that are authoritative only for the high-performance period log layout.</summary>
public enum AmmbBarFileTimeframe : byte
{
    /// <summary>Identifies minute-resolution bars within a named .ammb period log.</summary>
    Minute = 0,

    /// <summary>Identifies daily-resolution bars within a named .ammb period log.</summary>
    Daily = 1,

    /// <summary>Identifies second-resolution bars within an .ammb period log.</summary>
    Second = 3,

    /// <summary>Identifies 15-minute bars within an .ammb period log.</summary>
    FifteenMinute = 4,

    /// <summary>Identifies hourly bars within an .ammb period log.</summary>
    Hour = 5,
}
