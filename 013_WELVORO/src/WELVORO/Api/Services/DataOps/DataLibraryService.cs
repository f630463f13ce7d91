/*
 * Builds an inventory of the on-disk data library and checks caller-supplied paths against its
 * configured root. TryResolveDataPath turns a user path into an absolute path, or returns an error
 * message. ReadHeader and ReadSummary describe a resolved file or archive directory.
 * ResolveHistoricalDataPath finds an existing file for a provider, resolution and ticker, while
 * HistoricalDataPath builds the relative path where such a file would go. LoadSymbols runs
 * per-symbol loads in parallel over requests prepared by NormalizeSymbolRequest. The only mutable
 * instance state is the injected options and the indexRequests counter, which ReadSummary
 * increments.
 */
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Data.Loading;
using WELVORO.Massive;
using Microsoft.Extensions.Options;
using Validation;
using ProviderCatalog = WELVORO.Api.Services.Resources.ProviderCatalog;
using ListWrappers = App.Collections;

namespace WELVORO.Api.Services.DataOps;

/// <summary>
/// Provides the filesystem inventory and path contract for the S25 Data Library.
/// </summary>
public sealed partial class DataLibraryService
{
    /// <summary>
    /// Asset-class folders in the order they are searched. ResolveHistoricalDataPath and the
    /// local-provider market scan in HistoricalDataPath both walk this list.
    /// </summary>
    public static readonly string[] AssetClassFolders =
    [
        TradingDataFolders.Forex,
        TradingDataFolders.Crypto,
        TradingDataFolders.Stocks,
        TradingDataFolders.Futures,
        TradingDataFolders.Options
    ];
    /// <summary>
    /// Extensions that count as data files: the compact archive extension, the header file
    /// extension and plain CSV.
    /// </summary>
    private static readonly string[] DataExtensions =
    [
        CompactTradeArchive.Extension,
        AmmbHeader.FileExtension,
        ".csv"
    ];
    /// <summary>
    /// Folder names that are treated as legacy asset-class folders rather than current ones.
    /// </summary>
    private static readonly string[] LegacyAssetClassFolders = ["spy", "bitcoin"];
    private readonly IOptions<WelvoroConfiguration> dataLibraryOptions;
    /// <summary>
    /// Counts the existing-file summaries requested through ReadSummary. It is updated with
    /// Interlocked so concurrent callers do not lose increments.
    /// </summary>
    private long indexRequests;
    public DataLibraryService(IOptions<WelvoroConfiguration> dataLibraryOptions)
    {
        this.dataLibraryOptions = dataLibraryOptions;
    }
    /// <summary>
    /// Adds at most one coverage item for the resolution folder under assetClassPath. Nothing is
    /// added when the asset-class folder or resolution folder is missing, when the folder was
    /// already catalogued, or when the summary reader returns null. A read error does not
    /// propagate; it produces a zero-byte entry with attention status instead.
    /// </summary>
    private static void AddCatalogEntry(
        List<SymbolDataCoverageItemDto> catalog,
        HashSet<string> seenPaths,
        string root,
        string assetClassPath,
        string resolutionFolder,
        string resolution,
        bool includeIntervalCoverage)
    {
        if (!Directory.Exists(assetClassPath))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(resolutionFolder))
        {
            return;
        }

        string? path = null;
        // The folder name is tried with its given casing first and then lower-cased. On a
        // case-sensitive filesystem, "Minute" and "minute" are different folders.
        var legacy = Path.Combine(assetClassPath, resolutionFolder);
        if (Directory.Exists(legacy))
        {
            path = legacy;
        }
        else
        {
            var preferred = Path.Combine(assetClassPath, resolutionFolder.ToLowerInvariant());
            if (Directory.Exists(preferred))
            {
                path = preferred;
            }
        }

        // seenPaths holds full paths, and HashSet.Add returns false for a duplicate. A folder
        // reached through two resolution names, or through both casings on a case-insensitive
        // filesystem, is therefore listed only once.
        if (path == null || !seenPaths.Add(Path.GetFullPath(path)))
        {
            return;
        }

        try
        {
            // Interval coverage comes from ArchiveRecords.Summarize with no time bounds. The plain
            // branch uses ArchiveLocator.ReadArchiveSummary instead. Both branches return after a
            // success, and both fall out silently when the reader returns null.
            if (includeIntervalCoverage)
            {
                var coverage = ArchiveRecords.Summarize(path, null, null);
                if (coverage != null)
                {
                    catalog.Add(new SymbolDataCoverageItemDto
                    {
                        Resolution = resolution,
                        Feed = ProviderCatalog.PrimaryProvider(),
                        Path = ToRelative(root, path),
                        FirstUtc = coverage.FirstUtc,
                        LastUtc = coverage.LastUtc,
                        Records = coverage.Records,
                        FileBytes = coverage.Bytes,
                        Status = ProviderCatalog.ReadyStatus()
                    });
                }
                return;
            }

            var fileCoverage = ArchiveLocator.ReadArchiveSummary(path);

            if (fileCoverage != null)
            {
                catalog.Add(new SymbolDataCoverageItemDto
                {
                    Resolution = resolution,
                    Feed = ProviderCatalog.PrimaryProvider(),
                    Path = ToRelative(root, path),
                    FirstUtc = fileCoverage.FirstUtc,
                    LastUtc = fileCoverage.LastUtc,
                    Records = fileCoverage.Records,
                    FileBytes = fileCoverage.Bytes,
                    Status = ProviderCatalog.ReadyStatus()
                });
                return;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            InvalidDataException or JsonException)
        {
            // Only the listed I/O, access, data and JSON exceptions land here. The entry has no
            // record count or first/last times, so callers can tell a failed read from an empty
            // folder.
            catalog.Add(new SymbolDataCoverageItemDto
            {
                Resolution = resolution,
                Feed = ProviderCatalog.PrimaryProvider(),
                Path = ToRelative(root, path),
                FileBytes = 0,
                Status = ProviderCatalog.AttentionStatus()
            });
        }
    }

    /// <summary>
    /// Returns an absolute path inside the data root, or null with error set. The path must be
    /// non-blank, NUL-free and parseable, and must sit under the root. It must end in the data file
    /// extension or name a direct child of the provider folder or the archive root. An existing
    /// file that is a link must finally point inside the root.
    /// </summary>
    public string? TryResolveDataPath(string? path, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "A Data Library path is required.";
            return null;
        }

        var trimmed = path.Trim();

        // A path containing a NUL byte cannot be opened.
        if (trimmed.IndexOf('\0') >= 0)
        {
            error = "The selected Data Library path is not a valid filesystem path.";
            return null;
        }

        var root = DataFolder;
        string fullPath;
        try
        {
            // Relative input is joined to the root. GetFullPath then collapses "." and ".."
            // segments, so "../other" becomes a real outside path before the prefix check.
            fullPath = Path.GetFullPath(Path.IsPathRooted(trimmed) ? trimmed : Path.Combine(root, trimmed));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            error = "The selected Data Library path is not a valid filesystem path.";
            return null;
        }
        // The separator is appended so the check works on whole path segments. With root "/lib",
        // the prefix is "/lib/", so "/library/x" is rejected even though it starts with "/lib".
        var dataRoot = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
        // Windows paths compare case-insensitively, other systems compare exactly. The same
        // comparison is reused for every prefix test below.
        var pathComparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!fullPath.StartsWith(dataRoot, pathComparison))
        {
            error = "The selected Data Library path is outside the configured Data Library.";
            return null;
        }

        var providerRoot = Path.Combine(
            root,
            ProviderCatalog.PrimaryAssetClass(),
            ProviderCatalog.PrimaryProvider(),
            ProviderCatalog.ProviderDataFolder()) + Path.DirectorySeparatorChar;
        // Accepted only when the relative path from providerRoot has no separator, meaning an
        // immediate child, and that directory exists. For example, providerRoot/ABC passes and
        // providerRoot/ABC/x fails.
        var isProviderFolder =
            fullPath.StartsWith(providerRoot, pathComparison) &&
            !Path.GetRelativePath(providerRoot, fullPath).Contains(Path.DirectorySeparatorChar) &&
            Directory.Exists(fullPath);
        var archiveRoot = CompactTradeArchive.Root(root) + Path.DirectorySeparatorChar;
        // Same immediate-child rule, applied to the compact archive root.
        var isArchiveFolder =
            fullPath.StartsWith(archiveRoot, pathComparison) &&
            !Path.GetRelativePath(archiveRoot, fullPath).Contains(Path.DirectorySeparatorChar) &&
            Directory.Exists(fullPath);
        // The extension test only looks at the string, so a path to a file that does not exist yet
        // still passes when it ends in the data extension.
        if (!fullPath.EndsWith(ProviderCatalog.DataFileExtension(), StringComparison.OrdinalIgnoreCase) &&
            !isProviderFolder &&
            !isArchiveFolder)
        {
            error = ProviderCatalog.UnsupportedDataPath();
            return null;
        }

        try
        {
            // This applies only to existing files. ResolveLinkTarget with returnFinalTarget
            // follows a chain of links and returns null for an ordinary file, so only link targets
            // are checked against the root.
            if (File.Exists(fullPath))
            {
                var resolvedInfo = new FileInfo(fullPath).ResolveLinkTarget(returnFinalTarget: true);
                if (resolvedInfo != null &&
                    !Path.GetFullPath(resolvedInfo.FullName).StartsWith(dataRoot, pathComparison))
                {
                    error = "The selected Data Library path is outside the configured Data Library.";
                    return null;
                }
            }
        }
        catch (IOException)
        {
            error = "The selected Data Library path is not a valid filesystem path.";
            return null;
        }

        return fullPath;
    }

    /// <summary>
    /// Directories produce a synthetic header from an archive summary. RecordTypeCode is -2 for a
    /// compact tick archive and -1 for other archive directories, and no gap scan is done, so
    /// ScanComplete stays false. A directory whose summary cannot be read throws
    /// InvalidDataException. Files are opened through AmmbHeaderReader and handed to the
    /// handle-based overload.
    /// </summary>
    public DataFileHeaderResponse ReadHeader(string fullPath, double? gapMinutes)
    {
        if (Directory.Exists(fullPath))
        {
            if (ArchiveRecords.IsArchive(fullPath))
            {
                var summary = ArchiveRecords.Summarize(fullPath, null, null)
                    ?? throw new InvalidDataException(
                        "The compact tick archive could not be read.");
                return new DataFileHeaderResponse
                {
                    Path = ToRelative(DataFolder, fullPath),
                    Bytes = summary.Bytes,
                    LastWriteUtc = summary.LastWriteUtc,
                    Version = 1,
                    RecordCount = summary.Records,
                    TimeZone = ProviderCatalog.SourceTimeZone(),
                    RecordTypeCode = -2,
                    RecordType = ProviderCatalog.ArchiveRecordType(),
                    Timeframe = ProviderCatalog.ArchiveTimeframe(),
                    FirstUtc = summary.FirstUtc,
                    LastUtc = summary.LastUtc,
                    LengthMatches = true,
                    EmbeddedDataBasis = ProviderCatalog.ExactPriceBasis(),
                    Gaps = new DataFileGapSummaryDto
                    {
                        ScanComplete = false
                    }
                };
            }

            var directory = ArchiveLocator.ReadArchiveSummary(fullPath)
                ?? throw new InvalidDataException(ProviderCatalog.DirectorySummaryUnreadable());
            return new DataFileHeaderResponse
            {
                Path = ToRelative(DataFolder, fullPath),
                Bytes = directory.Bytes,
                LastWriteUtc = directory.LastWriteUtc,
                Version = 1,
                RecordCount = directory.Records,
                TimeZone = ProviderCatalog.SourceTimeZone(),
                RecordTypeCode = -1,
                RecordType = ProviderCatalog.DirectoryRecordType(),
                Timeframe = ProviderCatalog.ArchiveTimeframe(),
                FirstUtc = directory.FirstUtc,
                LastUtc = directory.LastUtc,
                LengthMatches = true,
                EmbeddedDataBasis = ProviderCatalog.RepresentedPriceBasis(),
                Gaps = new DataFileGapSummaryDto
                {
                    ScanComplete = false
                }
            };
        }
        using SafeFileHandle? handle = AmmbHeaderReader.OpenRead(fullPath);

        return ReadHeader(fullPath, handle, gapMinutes);
    }

    /// <summary>
    /// Expected bars per day: 1 for daily resolution and null for anything except minute
    /// resolution. At minute resolution it is 1440 for crypto providers, and 390 for the listed
    /// session feeds or when assetClass matches the primary class case-insensitively. Anything else
    /// gets 1380. So an unlisted provider with the primary asset class gives 390, and with any
    /// other class gives 1380.
    /// </summary>
    private static int? ExpectedBarsPerDay(string provider, string resolution, string? assetClass)
    {
        if (resolution == ProviderCatalog.DailyResolution())
        {
            return 1;
        }

        if (resolution != ProviderCatalog.MinuteResolution())
        {
            return null;
        }

        if (IsCryptoProvider(provider))
        {
            return 1440;
        }

        var sessionFeed =
            provider == ProviderCatalog.PrimaryProvider() ||
            provider == ProviderCatalog.BrokerProvider() ||
            provider == ProviderCatalog.EquityProvider() ||
            provider == ProviderCatalog.ExchangeProvider();
        return sessionFeed ||
            string.Equals(assetClass, ProviderCatalog.PrimaryAssetClass(), StringComparison.OrdinalIgnoreCase)
            ? 390
            : 1380;
    }

    /// <summary>
    /// Fixed record size in bytes for a provider and resolution, or null when no size is known. Bar
    /// resolutions use 48 for the local or crypto providers and 28 otherwise. Tick and quote
    /// resolutions use 40 and 32, but only for the tick provider.
    /// </summary>
    private static int? BytesPerRecord(string provider, string resolution)
    {
        if (resolution == ProviderCatalog.DailyResolution() ||
            resolution == ProviderCatalog.MinuteResolution() ||
            resolution == ProviderCatalog.IntradayResolution())
        {
            return provider == ProviderCatalog.LocalProvider() || IsCryptoProvider(provider) ? 48 : 28;
        }

        if (resolution == ProviderCatalog.TickResolution())
        {
            return provider == ProviderCatalog.TickProvider() ? 40 : null;
        }

        if (resolution == ProviderCatalog.QuoteResolution())
        {
            return provider == ProviderCatalog.TickProvider() ? 32 : null;
        }

        return null;
    }

    /// <summary>
    /// Returns the absolute path of existing data, or null. For the primary provider, quotes prefer
    /// a compact archive directory that has at least one matching file at any depth. useArchive
    /// true makes the archive mandatory, with no file fallback; null tries the archive and then
    /// falls back; false skips it. Primary-provider tick data is a directory that is returned only
    /// if it exists.
    /// </summary>
    private string? ResolveHistoricalDataPath(
        string provider,
        string resolution,
        string ticker,
        string? market,
        bool? useArchive)
    {
        var root = DataFolder;
        if (provider == ProviderCatalog.PrimaryProvider())
        {
            ticker = MassiveDataService.NormalizeHistoricalStockTicker(ticker);
            if (resolution.Equals(ProviderCatalog.QuoteResolution(), StringComparison.OrdinalIgnoreCase))
            {
                if (useArchive != false)
                {
                    var archive = ArchiveRecords.BuildDirectoryPath(root, ticker);
                    if (Directory.Exists(archive) &&
                        Directory.EnumerateFiles(archive, ProviderCatalog.ArchiveFilePattern(), SearchOption.AllDirectories).Any())
                    {
                        return archive;
                    }

                    if (useArchive.GetValueOrDefault())
                    {
                        return null;
                    }
                }
            }
            else if (resolution == ProviderCatalog.TickResolution())
            {
                var tickPath = ArchiveLocator.BuildFilePath(root, ticker);
                return Directory.Exists(tickPath) ? tickPath : null;
            }
        }

        // From here on, the provider-specific resolution name is used to build folder names.
        resolution = ProviderResolution(provider, resolution);
        if (IsCryptoProvider(provider))
        {
            var cryptoPath = CryptoDataPaths.GetFilePath(
                root,
                CryptoMarketFolder(provider, market),
                ticker,
                resolution + ProviderCatalog.ResolutionSuffix());
            return File.Exists(cryptoPath) ? cryptoPath : null;
        }

        // An empty folder token leaves a file name that is just the extension. That is treated as
        // no match rather than searched for.
        var fileName = ToFolderToken(ticker).ToLowerInvariant() + ProviderCatalog.DataFileExtension();
        if (fileName == ProviderCatalog.DataFileExtension())
        {
            return null;
        }

        // A broker request without a market uses the default market for the resolution.
        if (provider == ProviderCatalog.BrokerProvider() && string.IsNullOrWhiteSpace(market))
        {
            market = DefaultMarketFor(resolution);
        }

        var candidates = new List<string>();
        foreach (var assetClassFolder in AssetClassFolders)
        {
            var assetClassPath = Path.Combine(root, assetClassFolder);
            if (!Directory.Exists(assetClassPath))
            {
                continue;
            }

            // An explicit market narrows the search to that one folder. Otherwise every market
            // folder found for the provider in this asset class is checked.
            IEnumerable<string> marketPaths = !string.IsNullOrWhiteSpace(market)
                ? new ListWrappers.SingleItemList<string>(Path.Combine(assetClassPath, ToFolderToken(market)))
                : EnumerateMarketFolders(assetClassPath, ProviderFolder(provider));
            foreach (var marketPath in marketPaths)
            {
                // The lower-cased file name is tried first, then the token's own casing. The
                // continue stops a case-insensitive filesystem from adding the same file twice.
                var candidate = Path.Combine(marketPath, resolution + ProviderCatalog.ResolutionSuffix(), fileName);
                if (File.Exists(candidate))
                {
                    candidates.Add(candidate);
                    continue;
                }

                var original = Path.Combine(
                    marketPath,
                    resolution + ProviderCatalog.ResolutionSuffix(),
                    ToFolderToken(ticker) + ProviderCatalog.DataFileExtension());
                if (File.Exists(original))
                {
                    candidates.Add(original);
                }
            }
        }

        // When several asset classes hold the ticker, the most recently written file wins. No
        // candidates gives null.
        return candidates.OrderByDescending(GetLastWriteUtc).FirstOrDefault();
    }

    /// <summary>
    /// Builds the relative path where data would live; apart from the local-provider scan it does
    /// not check that anything exists. An explicit assetClass wins over the provider defaults. The
    /// market folder is the explicit market, the broker default, or the provider name. For the
    /// local provider the market folder must be the single market folder found across all asset
    /// classes, and zero or several matches return null.
    /// </summary>
    private string? HistoricalDataPath(
        string provider,
        string resolution,
        string ticker,
        string? market,
        string? assetClass)
    {
        resolution = ProviderResolution(provider, resolution);
        if (IsCryptoProvider(provider))
        {
            var fullPath = CryptoDataPaths.GetFilePath(
                DataFolder,
                CryptoMarketFolder(provider, market),
                ticker,
                resolution + ProviderCatalog.ResolutionSuffix());
            return ToRelative(DataFolder, fullPath);
        }

        string assetClassFolder;
        if (!string.IsNullOrWhiteSpace(assetClass))
        {
            assetClassFolder = assetClass.Trim().ToLowerInvariant();
        }
        else if (provider == ProviderCatalog.SecondaryProvider() || provider == ProviderCatalog.TertiaryProvider())
        {
            assetClassFolder = ProviderCatalog.SecondaryAssetClass();
        }
        else if (provider == ProviderCatalog.LocalProvider())
        {
            assetClassFolder = IsDerivativeTicker(ticker)
                ? ProviderCatalog.DerivativeAssetClass()
                : ProviderCatalog.LocalAssetClass();
        }
        else
        {
            assetClassFolder = ProviderCatalog.PrimaryAssetClass();
        }

        string? marketFolder = !string.IsNullOrWhiteSpace(market)
            ? ToFolderToken(market)
            : provider == ProviderCatalog.BrokerProvider()
                ? DefaultMarketFor(resolution)
                : null;
        if (marketFolder == null)
        {
            if (provider == ProviderCatalog.LocalProvider())
            {
                var root = DataFolder;
                var folders = AssetClassFolders
                    .Select(folder => AssetClassRoot(root, folder))
                    .Where(Directory.Exists)
                    .SelectMany(EnumerateChildDirectories)
                    .Select(path => Path.GetFileName(path))
                    .Where(IsMarketFolderName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Names are deduplicated case-insensitively first. Two asset classes that share a
                // market folder name still count as one, while two different names make the choice
                // ambiguous.
                if (folders.Count != 1)
                {
                    return null;
                }

                marketFolder = folders[0];
            }
            else
            {
                marketFolder = provider;
            }
        }

        // The result is assetClass, separator, market, separator, resolution, resolution folder
        // suffix, lower-cased ticker token and data extension, using the catalog's separators.
        return $"{assetClassFolder}{ProviderCatalog.PathSeparator()}{marketFolder}{ProviderCatalog.PathSeparator()}{resolution}{ProviderCatalog.ResolutionFolderSuffix()}{ToFolderToken(ticker).ToLowerInvariant()}{ProviderCatalog.DataFileExtension()}";
    }

    /// <summary>
    /// An empty resolution list is treated as one empty string, and any value
    /// TryNormalizeResolution rejects becomes daily. Resolutions are deduplicated in first-seen
    /// order. Blank symbols are skipped, and a missing market defaults to the trimmed ticker.
    /// Entries are keyed case-insensitively on ticker plus resolution, so with "AAPL" then "aapl"
    /// over two resolutions, only the two "AAPL" entries survive, each keeping its own market.
    /// </summary>
    private static (string Provider, List<(string Ticker, string Market, string Resolution)> Entries) NormalizeSymbolRequest(
        string provider,
        IReadOnlyList<string> resolutions,
        IEnumerable<(string Symbol, string Market)> symbols)
    {
        var normalizedProvider = NormalizeProvider(provider);
        var normalizedResolutions = new List<string>();
        foreach (var rawResolution in resolutions.DefaultIfEmpty(string.Empty))
        {
            var normalized = TryNormalizeResolution(rawResolution, out var parsed)
                ? parsed
                : ProviderCatalog.DailyResolution();

            if (!normalizedResolutions.Contains(normalized))
            {
                normalizedResolutions.Add(normalized);
            }
        }

        var entries = new List<(string Ticker, string Market, string Resolution)>();
        var seenEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (symbol, market) in symbols)
        {
            if (string.IsNullOrWhiteSpace(symbol))
            {
                continue;
            }

            var ticker = symbol.Trim();
            var normalizedMarket = !string.IsNullOrWhiteSpace(market) ? market.Trim() : ticker;
            foreach (var resolution in normalizedResolutions)
            {
                if (seenEntries.Add(ticker + ProviderCatalog.KeySeparator() + resolution))
                {
                    entries.Add((ticker, normalizedMarket, resolution));
                }
            }
        }

        return (normalizedProvider, entries);
    }

    /// <summary>
    /// The results array keeps the order of keys. Loads run with a parallelism of ProcessorCount
    /// clamped to 1..8, so a 16-core machine uses 8. Each exception is captured at its index,
    /// letting every load finish first. The lowest-index failure is then rethrown with its original
    /// stack trace, and any later failures are dropped.
    /// </summary>
    private SymbolLoadResult[] LoadSymbols(
        string provider,
        string market,
        IReadOnlyList<(string Symbol, string Market)> keys,
        bool includeSummary,
        bool? includeUnderlying)
    {
        var results = new SymbolLoadResult[keys.Count];
        var failures = new ExceptionDispatchInfo?[keys.Count];
        ParallelOptions options = new()
        {
            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 1, 8)
        };
        Parallel.For(0, keys.Count, options, index =>
        {
            try
            {
                results[index] = LoadSymbol(provider, market, keys[index], includeSummary, includeUnderlying);
            }
            catch (Exception ex)
            {
                failures[index] = ExceptionDispatchInfo.Capture(ex);
            }
        });
        foreach (var failure in failures)
        {
            failure?.Throw();
        }

        return results;
    }

    /// <summary>
    /// Returns null for a null path, a missing path or an unreadable directory summary. Non-archive
    /// directories are summarized with ArchiveLocator, and compact archives with ReadQuoteWindow.
    /// Files go through ReadCacheKey. If that yields no identity, only the length and write time
    /// from FileInfo are reported, and records and time bounds are null.
    /// </summary>
    private DataFileSummary? ReadSummary(string? path)
    {
        if (path == null)
        {
            return null;
        }

        if (Directory.Exists(path))
        {
            if (!ArchiveRecords.IsArchive(path))
            {
                var directory = ArchiveLocator.ReadArchiveSummary(path);
                return directory == null ? null : new DataFileSummary(
                    path,
                    directory.Bytes,
                    directory.LastWriteUtc,
                    directory.Records,
                    directory.FirstUtc,
                    directory.LastUtc);
            }

            var quotes = ArchiveRecords.ReadQuoteWindow(path);
            return quotes == null ? null : new DataFileSummary(
                path,
                quotes.Bytes,
                quotes.LastWriteUtc,
                quotes.Records,
                quotes.FirstUtc,
                quotes.LastUtc);
        }
        if (!File.Exists(path)) return null;
        Interlocked.Increment(ref indexRequests);
        var cacheKey = ReadCacheKey(path, false);
        var identity = cacheKey.Identity;
        if (!identity.HasValue)
        {
            var info = new FileInfo(path);
            return new DataFileSummary(path, info.Length, info.LastWriteTimeUtc, null, null, null);
        }

        var (bytes, lastWriteUtc) = identity.Value;
        return new DataFileSummary(
            path,
            bytes,
            lastWriteUtc,
            cacheKey.Header?.RecordCount,
            cacheKey.FirstUtc,
            cacheKey.LastUtc);
    }

    /// <summary>
    /// Counts data rows after the header line, skipping blank lines and lines starting with '#'.
    /// Rows count even when no symbol column is found. Symbols are lower-cased, and a missing or
    /// empty value counts under the unknown placeholder. For symbols "A", "a" and empty, rows is 3
    /// and the map holds 2 for "a" and 1 for the placeholder. An IOException ends the read and
    /// returns the counts so far.
    /// </summary>
    private static (int Rows, Dictionary<string, int> RowsBySymbol) CountCsvRows(string filePath)
    {
        var rowsBySymbol = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var rows = 0;
        try
        {
            // FileShare.ReadWrite lets the file be counted while another process still has it open
            // for writing.
            using var reader = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            var header = reader.ReadLine();
            if (header == null)
            {
                return (0, rowsBySymbol);
            }

            var symbolColumn = ParseCsvRow(header).FindIndex(IsSymbolColumn);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#'))
                {
                    continue;
                }

                rows++;
                if (symbolColumn < 0)
                {
                    continue;
                }

                var values = ParseCsvRow(line);
                var symbol = symbolColumn < values.Count
                    ? values[symbolColumn].Trim().ToLowerInvariant()
                    : string.Empty;
                if (symbol.Length == 0)
                {
                    symbol = ProviderCatalog.UnknownSymbol();
                }

                rowsBySymbol[symbol] = rowsBySymbol.GetValueOrDefault(symbol) + 1;
            }
        }
        catch (IOException)
        {
        }

        return (rows, rowsBySymbol);
    }

    /// <summary>
    /// A single-line CSV splitter. A quote toggles quoted mode, and a doubled quote inside quotes
    /// becomes one literal quote. Commas inside quotes are kept, and fields are not trimmed. The
    /// last field is always added, so an empty line gives one empty field and "a," gives two. For
    /// example, a,"b,""c""" gives a and b,"c".
    /// </summary>
    private static List<string> ParseCsvRow(string line)
    {
        var values = new List<string>();
        var value = new StringBuilder();
        var quoted = false;
        for (var index = 0; index < line.Length; index++)
        {
            var character = line[index];
            if (character == '"')
            {
                if (quoted && index + 1 < line.Length && line[index + 1] == '"')
                {
                    value.Append('"');
                    index++;
                    continue;
                }
                quoted = !quoted;
                continue;
            }

            if (character == ',' && !quoted)
            {
                values.Add(value.ToString());
                value.Clear();
                continue;
            }

            value.Append(character);
        }

        values.Add(value.ToString());
        return values;
    }

    /// <summary>
    /// Returns the element count of a top-level JSON array. It returns null for a blank or missing
    /// path, a non-array root, or an I/O or JSON parse error. The while loop returns on its first
    /// pass, so it acts as an if.
    /// </summary>
    private static int? CountJsonArrayEntries(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        if (!File.Exists(filePath))
        {
            return null;
        }

        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;
            while (root.ValueKind == JsonValueKind.Array)
            {
                return root.GetArrayLength();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
        }

        return null;
    }

    /// <summary>
    /// Rewrites a dash-separated pair as an upper-cased slash pair, so "btc-usd" becomes "BTC/USD".
    /// This happens only for the pair provider or one of the listed markets, compared after
    /// lower-casing. The ticker must split into exactly two parts that each pass IsSymbolPart;
    /// otherwise it is returned unchanged.
    /// </summary>
    private static string NormalizePairSymbol(string provider, string market, string ticker)
    {
        var convert = string.Equals(provider, ProviderCatalog.PairProvider(), StringComparison.OrdinalIgnoreCase);
        if (!convert)
        {
            var normalizedMarket = market.ToLowerInvariant();
            convert =
                normalizedMarket == ProviderCatalog.TickProvider() ||
                normalizedMarket == ProviderCatalog.SpotMarket() ||
                normalizedMarket == ProviderCatalog.PairMarket() ||
                normalizedMarket == ProviderCatalog.ExchangeProvider() ||
                normalizedMarket == ProviderCatalog.CrossMarket();
        }

        if (!convert)
        {
            return ticker;
        }

        // StringSplitOptions.None keeps empty parts, so "a--b" yields three parts and is left as
        // is.
        var parts = ticker.Split('-', StringSplitOptions.None);
        if (parts.Length != 2 || !parts.All(IsSymbolPart))
        {
            return ticker;
        }

        return string.Join('/', parts).ToUpperInvariant();
    }

    /// <summary>
    /// Looks only at immediate children: it counts entries, sums file lengths and notes whether any
    /// child is a folder. An I/O or access error stops the walk and returns whatever was counted
    /// before it.
    /// </summary>
    private static DataLibraryLegacyFolderDto SummarizeLegacyFolder(
        string root,
        string assetClass,
        string market,
        string folder,
        string fullPath)
    {
        var entries = 0;
        long bytes = 0;
        var hasSubfolders = false;
        try
        {
            foreach (var item in new DirectoryInfo(fullPath).EnumerateFileSystemInfos())
            {
                entries++;
                if (item is FileInfo file)
                {
                    bytes += file.Length;
                    continue;
                }

                hasSubfolders = true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return new DataLibraryLegacyFolderDto
        {
            AssetClass = assetClass,
            Market = market,
            Folder = folder,
            Path = ToRelative(root, fullPath),
            Entries = entries,
            Bytes = bytes,
            HasSubfolders = hasSubfolders
        };
    }

    /// <summary>
    /// Identity holds the file length and last write time. ReadSummary falls back to a fresh
    /// FileInfo when Identity is null, and takes the record count from Header.
    /// </summary>
    private sealed record DataFileCacheKey(
        (long Bytes, DateTime LastWriteUtc)? Identity,
        AmmbHeader? Header,
        DateTime? FirstUtc,
        DateTime? LastUtc,
        string? Error,
        bool? HasGaps,
        bool ScanComplete);

    /// <summary>
    /// Records, FirstUtc and LastUtc are null when only the size and write time could be read.
    /// </summary>
    private sealed record DataFileSummary(
        string FilePath,
        long Bytes,
        DateTime LastWriteUtc,
        long? Records,
        DateTime? FirstUtc,
        DateTime? LastUtc);

    private sealed record DataSymbolEntry(
        string Provider,
        string Ticker,
        string Resolution,
        DataFileSummary? Summary,
        string? RelativePath);

    /// <summary>
    /// Holds a provider and market's symbol entries together with the summary and underlying flags
    /// and the SymbolLoadResult array.
    /// </summary>
    private sealed record DataSymbolGroup(
        string Provider,
        string Market,
        DateTime GeneratedUtc,
        List<DataSymbolEntry> Entries,
        bool IncludeSummary,
        bool? IncludeUnderlying,
        SymbolLoadResult[] Results);
}
