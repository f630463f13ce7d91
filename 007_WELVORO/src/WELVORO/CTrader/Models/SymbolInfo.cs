namespace WELVORO.CTrader.Models;

/// <summary>
/// Symbol metadata.
/// </summary>
public sealed class SymbolInfo
{
    public long SymbolId { get; set; }
    public string SymbolName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// These defaults make an unset symbol read as a currency instrument quoted in USD with five
    /// decimal digits, so any field the source leaves unset keeps these values rather than staying
    /// empty.
    /// </summary>
    public string SecurityType { get; set; } = "CURRENCY";
    public string QuoteCurrency { get; set; } = "USD";
    public int Digits { get; set; } = 5;
    public int PipPosition { get; set; }
    public long LotSize { get; set; }
    public long MinVolume { get; set; }
    public long MaxVolume { get; set; }
    public long StepVolume { get; set; }
    public long Commission { get; set; }
    public string CommissionType { get; set; } = string.Empty;
}

/// <summary>
/// Swap/rollover rates for a symbol.
/// </summary>
public sealed class SwapInfo
{
    public long SymbolId { get; set; }
    public string SymbolName { get; set; } = string.Empty;
    public double SwapLong { get; set; }
    public double SwapShort { get; set; }
    public string SwapRollover3Days { get; set; } = string.Empty;
    public string SwapCalculationType { get; set; } = string.Empty;
    public int SwapPeriod { get; set; }
    public int SwapTime { get; set; }
    public int SkipSwapPeriods { get; set; }
    public bool ChargeSwapAtWeekends { get; set; }
}

/// <summary>
/// Trading schedule for a symbol.
/// </summary>
public sealed class ScheduleInfo
{
    public long SymbolId { get; set; }
    public string SymbolName { get; set; } = string.Empty;
    public string ScheduleTimeZone { get; set; } = string.Empty;
    /// <summary>
    /// Both lists start empty rather than null, so a freshly built instance can be enumerated
    /// without a null check.
    /// </summary>
    public List<ScheduleInterval> Intervals { get; set; } = new();
    public List<HolidayInfo> Holidays { get; set; } = new();
}

/// <summary>
/// A single trading session window.
/// </summary>
public sealed class ScheduleInterval
{
    private int? _dayOfWeek;

    /// <summary>The day (Sunday = 0) the interval starts on, as the weekly chart calendar reads it; unless set, read from StartSecond's second of the week.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int DayOfWeek { get => _dayOfWeek ?? StartSecond / 86_400; set => _dayOfWeek = value; }
    public int StartSecond { get; set; }
    public int EndSecond { get; set; }
}

/// <summary>
/// Holiday entry from the trading schedule.
/// </summary>
public sealed class HolidayInfo
{
    public long HolidayId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ScheduleTimeZone { get; set; } = string.Empty;
    public long HolidayDate { get; set; }
    /// <summary>HolidayDate as a date, as the weekly chart calendar reads and writes it.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateOnly Date
    {
        get => DateOnly.FromDayNumber(DateOnly.FromDateTime(DateTime.UnixEpoch).DayNumber + (int)HolidayDate);
        set => HolidayDate = value.DayNumber - DateOnly.FromDateTime(DateTime.UnixEpoch).DayNumber;
    }
    public int HolidayTypeId { get; set; }
    public List<long> InstrumentIds { get; set; } = new();
    public bool IsRecurring { get; set; }
    public int StartSecond { get; set; }
    public int EndSecond { get; set; }
}
