namespace Orders;

/// <summary>
/// Names HistoryLoader builds its archive paths, locks and data basis from. Crypto and EquityBest
/// are the resolution folders of daily and minute bars, the same folders
/// AlpacaDataService.BuildArchivePath reads.
/// </summary>
internal static class Symbols
{
    public const string Crypto = "daily";
    public const string EquityBest = "minute";

    public static class Launch
    {
        public const string LockDirectoryName = ".locks";
    }

    public static class Locking
    {
        public const string FileLockPrefix = "alpaca-history-";
    }

    public static class Storage
    {
        /// <summary>The data basis CryptoHistoryCoverage.Identity assumes for Alpaca crypto archives.</summary>
        public const string AlpacaBrokerAdjusted = "ALPACA_CRY09";
        public const string ReplacementPreviousSuffix = ".previous-";
    }
}
