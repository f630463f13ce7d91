namespace WELVORO.Screener;

/// <summary>Format strings for screener cell text.</summary>
internal sealed class DisplayFormats
{
    public static DisplayFormats Instance { get; } = new();

    /// <summary>Date and time of an intraday update, in UTC.</summary>
    public string IntradayDateTime => "yyyy-MM-dd HH:mm:ss";

    /// <summary>Fixed-point prefix; the caller appends the number of decimals.</summary>
    public string Fixed => "F";
}
