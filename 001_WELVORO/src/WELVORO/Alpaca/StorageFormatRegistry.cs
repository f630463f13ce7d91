namespace WELVORO.Alpaca;

/// <summary>File formats of the Alpaca archives.</summary>
internal static class StorageFormatRegistry
{
    /// <summary>Quote-tick archive, the file BuildArchivePath names for AlpacaDownloadResolution.QuoteTick.</summary>
    public static class TwoDayTbboEventLog
    {
        public const string FileExtension = ".fx";
    }
}
