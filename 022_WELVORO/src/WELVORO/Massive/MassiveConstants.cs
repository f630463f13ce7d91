namespace WELVORO.Massive;

/// <summary>Text formats of dates and timestamps the service reads and writes.</summary>
internal static class MassiveConstants
{
    /// <summary>The timestamp mode that writes Unix milliseconds instead of ISO text.</summary>
    internal const string CsvOutputModeTicks = "ticks";
    internal const string Iso8601Format = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";
    internal const string DateFormat = "yyyy-MM-dd";
}
