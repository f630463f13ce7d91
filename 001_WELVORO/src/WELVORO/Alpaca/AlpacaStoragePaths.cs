using System.IO;
using WELVORO.Data.Loading;

namespace WELVORO.Alpaca;

/// <summary>
/// Shared Alpaca path helpers.
/// </summary>
public static class AlpacaStoragePaths
{
    /// <summary>
    /// Value must be an absolute path; whitespace-only values fall back to the data folder.
    /// </summary>
    public const string QuoteTickDataFolderEnvironmentVariable = "ALPACA_QUOTE_TICK_DATA_FOLDER";

    public const string TickSourceEnvironmentVariable = "ALPACA_TICK_SOURCE";

    /// <summary>
    /// Name of the lock folder, inside each storage folder, that downloads hold while they change it.
    /// </summary>
    public const string StorageMutationLockFileName = ".alpaca-storage-mutation";

    /// <summary>
    /// Path of the Alpaca crypto data file for <paramref name="ticker"/> in <paramref name="resolutionFolder"/>.
    /// </summary>
    public static string ResolveCryptoDataPath(string dataFolder, string ticker, string resolutionFolder) =>
        CryptoDataPaths.GetFilePath(dataFolder, "Alpaca", ticker, resolutionFolder);

    /// <summary>
    /// Resolved directory for Alpaca quote tick files: the trimmed value of
    /// <c>ALPACA_QUOTE_TICK_DATA_FOLDER</c>, which must be an absolute path, else <c>Alpaca/Tick/Quote</c>
    /// under <paramref name="dataFolder"/>.
    /// </summary>
    public static string ResolveQuoteTickDirectory(string dataFolder)
    {
        string fromEnv = System.Environment.GetEnvironmentVariable(QuoteTickDataFolderEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(fromEnv))
        {
            // Relative values throw rather than resolve against the working directory; the same
            // trimmed value is checked and returned.
            if (!Path.IsPathFullyQualified(fromEnv.Trim()))
                throw new System.ArgumentException($"{QuoteTickDataFolderEnvironmentVariable} must be an absolute path.");
            return Path.GetFullPath(fromEnv.Trim());
        }
        // A relative dataFolder is resolved against the current working directory.
        return Path.GetFullPath(Path.Combine(dataFolder, "Alpaca", "Tick", "Quote"));
    }
}
