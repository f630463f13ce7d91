namespace WELVORO.Data.Loading;

/// <summary>
/// Interval folders and file extension of a market folder's per-symbol bar files:
/// &lt;market&gt;/{interval}/{symbol}.bin.lz4.
/// </summary>
public static class AmmbBarIntervals
{
    public const string Day = "daily";
    public const string Minute = "minute";
    public const string Second = "second";
    public const string Lz4FileExtension = ".bin.lz4";
}
