/*
 * These helpers turn provider, market and resolution values into lowercase folder names and check
 * those values against the provider catalog. They list the market folders under an asset-class
 * folder and read a bar file's header through AmmbHeaderReader. Paths given back to callers are
 * made relative to DataFolder. ReadCacheKey and ReadHeader follow the same steps: open the file,
 * read its header, then read its first and last timestamps. Preview puts path lookup, the local
 * summary and size estimates together for each distinct symbol in a request.
 */
using Microsoft.Win32.SafeHandles;
using WELVORO.Api.Models;
using WELVORO.Data.Loading;
using ProviderCatalog = WELVORO.Api.Services.Resources.ProviderCatalog;

namespace WELVORO.Api.Services.DataOps;

/// <summary>
/// The Data Library's path helpers: provider and resolution names, folder tokens, the file
/// header reader and the download preview.
/// </summary>
public sealed partial class DataLibraryService
{
    /// <summary>
    /// Without a configured folder the process's working directory is the root, so relative paths
    /// depend on where the process was started.
    /// </summary>
    private string DataFolder => dataLibraryOptions.Value.DataFolder ?? Directory.GetCurrentDirectory();

    private static string ToRelative(string root, string path) => Path.GetRelativePath(root, path);

    private static string ToFolderToken(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Slashes and characters not allowed in file names become '-' after trimming, so " A/B "
        // gives "A-B". Case is kept here, and callers lower it.
        return new string(value.Trim().Select(ch => ch is '/' or '\\' || invalid.Contains(ch) ? '-' : ch).ToArray());
    }

    /// <summary>
    /// A null provider becomes an empty string, which IsKnownProvider then rejects.
    /// </summary>
    private static string NormalizeProvider(string? provider) => (provider ?? string.Empty).Trim().ToLowerInvariant();

    public static bool IsKnownProvider(string? provider)
    {
        var normalized = NormalizeProvider(provider);
        // Blank input is refused before the lookup, and the comparison ignores case, so "Local"
        // and "local" match alike.
        return normalized.Length > 0 && new[]
        {
            ProviderCatalog.PrimaryProvider(), ProviderCatalog.SecondaryProvider(), ProviderCatalog.TertiaryProvider(),
            ProviderCatalog.BrokerProvider(), ProviderCatalog.EquityProvider(), ProviderCatalog.ExchangeProvider(),
            ProviderCatalog.LocalProvider(), ProviderCatalog.TickProvider(), ProviderCatalog.PairProvider(),
            ProviderCatalog.SpotCryptoProvider()
        }.Contains(normalized, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Matches the catalog's resolution names ignoring case; false for any other value.</summary>
    public static bool TryNormalizeResolution(string? resolution, out string normalized)
    {
        // The catalog's own spelling is returned, not the caller's. A null or unmatched value
        // gives an empty string and false.
        normalized = new[]
        {
            ProviderCatalog.DailyResolution(), ProviderCatalog.MinuteResolution(), ProviderCatalog.IntradayResolution(),
            ProviderCatalog.TickResolution(), ProviderCatalog.QuoteResolution()
        }.FirstOrDefault(name => string.Equals(name, resolution?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        return normalized.Length > 0;
    }

    /// <summary>
    /// Ordinal equality is used, so the provider must already be normalized to the catalog's case.
    /// </summary>
    private static bool IsCryptoProvider(string provider) =>
        provider == ProviderCatalog.SpotCryptoProvider() || provider == ProviderCatalog.PairProvider();

    /// <summary>
    /// The result depends only on the resolution, lowercased.
    /// </summary>
    private static string ProviderResolution(string provider, string resolution) => resolution.ToLowerInvariant();

    private static string ProviderFolder(string provider) => ToFolderToken(provider).ToLowerInvariant();

    /// <summary>
    /// A blank market falls back to the provider's own folder name.
    /// </summary>
    private static string CryptoMarketFolder(string provider, string? market) =>
        string.IsNullOrWhiteSpace(market) ? ProviderFolder(provider) : ToFolderToken(market).ToLowerInvariant();

    /// <summary>The broker's files of one resolution sit in the broker's own market folder.</summary>
    private static string DefaultMarketFor(string resolution) => ProviderFolder(ProviderCatalog.BrokerProvider());

    /// <summary>Option contracts carry the "O:" prefix.</summary>
    private static bool IsDerivativeTicker(string ticker) => ticker.StartsWith("O:", StringComparison.OrdinalIgnoreCase);

    private static string AssetClassRoot(string root, string folder) => Path.Combine(root, folder);

    private static IEnumerable<string> EnumerateChildDirectories(string path)
    {
        try
        {
            // A missing folder throws DirectoryNotFoundException, an IOException, so it lands in
            // the catch below like an unreadable one.
            return Directory.GetDirectories(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An empty result lets callers walk several roots without stopping at one bad folder.
            return [];
        }
    }

    /// <summary>
    /// Hidden folders that start with '.' and the legacy asset-class folder names never count as
    /// markets.
    /// </summary>
    private static bool IsMarketFolderName(string? name) =>
        !string.IsNullOrWhiteSpace(name) && !name.StartsWith('.') && !LegacyAssetClassFolders.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>The provider's own market folder first, then every other market folder.</summary>
    private static IEnumerable<string> EnumerateMarketFolders(string assetClassPath, string providerFolder) =>
        EnumerateChildDirectories(assetClassPath)
            .Where(path => IsMarketFolderName(Path.GetFileName(path)))
            .OrderBy(path => string.Equals(Path.GetFileName(path), providerFolder, StringComparison.OrdinalIgnoreCase) ? 0 : 1);

    private static DateTime GetLastWriteUtc(string path) => File.GetLastWriteTimeUtc(path);

    /// <summary>
    /// The name is trimmed first, so a header column "Symbol " still counts as the symbol column.
    /// </summary>
    private static bool IsSymbolColumn(string column) =>
        column.Trim() is var name && (name.Equals("symbol", StringComparison.OrdinalIgnoreCase) || name.Equals("ticker", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// "AAPL" passes, "BRK.B" fails on its '.', and an 11-character part fails on length.
    /// char.IsLetterOrDigit also accepts letters outside ASCII.
    /// </summary>
    private static bool IsSymbolPart(string part) => part.Length is > 0 and <= 10 && part.All(char.IsLetterOrDigit);

    private SymbolLoadResult LoadSymbol(string provider, string market, (string Symbol, string Market) key, bool includeSummary, bool? includeUnderlying)
    {
        // Only the daily resolution is looked up here, whatever resolutions the symbol has.
        var path = ResolveHistoricalDataPath(provider, ProviderCatalog.DailyResolution(), key.Symbol, key.Market, null);
        // With no file found, the entry's relative path is null.
        var entry = new DataSymbolEntry(provider, key.Symbol, ProviderCatalog.DailyResolution(),
            includeSummary ? ReadSummary(path) : null, path == null ? null : ToRelative(DataFolder, path));
        // The key's own market is used when it is set, and the caller's market only when it is
        // blank.
        return new SymbolLoadResult(key.Symbol, string.IsNullOrWhiteSpace(key.Market) ? market : key.Market, [entry]);
    }

    /// <summary>
    /// The file's identity and header. With <paramref name="throwOnError"/> false an unreadable
    /// header is reported in Error instead of thrown.
    /// </summary>
    private static DataFileCacheKey ReadCacheKey(string path, bool throwOnError)
    {
        // A missing file yields "missing" in the error slot with no identity, and it never throws,
        // even when throwOnError is true.
        var info = new FileInfo(path);
        if (!info.Exists)
            return new DataFileCacheKey(null, null, null, null, "missing", null, false);
        // Length and last-write time form the identity used to tell one version of a file from
        // another.
        var identity = (info.Length, info.LastWriteTimeUtc);
        try
        {
            using var handle = AmmbHeaderReader.OpenRead(path);
            // A failed read is turned into InvalidDataException carrying the reader's message, so
            // the catch below can report it in place of throwing.
            if (!AmmbHeaderReader.TryRead(handle, out var header, out var failure) || header == null)
                throw new InvalidDataException(failure);
            var range = AmmbHeaderReader.ReadFirstLastTimestampsUtc(handle, header);
            return new DataFileCacheKey(identity, header, range?.FirstUtc, range?.LastUtc, null, null, false);
        }
        catch (Exception ex) when (!throwOnError && ex is IOException or InvalidDataException)
        {
            // The error result keeps the identity but has no header or range.
            return new DataFileCacheKey(identity, null, null, null, ex.Message, null, false);
        }
    }

    /// <summary>A bar file's header, span and, with <paramref name="gapMinutes"/>, its gap scan.</summary>
    private DataFileHeaderResponse ReadHeader(string fullPath, SafeFileHandle? handle, double? gapMinutes)
    {
        AmmbHeader? header = null;
        string? failure = null;
        // A null handle counts as unreadable, and a default message is used when the reader gave
        // none.
        if (handle == null || !AmmbHeaderReader.TryRead(handle, out header, out failure) || header == null)
            throw new InvalidDataException(failure ?? "The file has no readable header.");
        var info = new FileInfo(fullPath);
        var range = AmmbHeaderReader.ReadFirstLastTimestampsUtc(handle, header);
        // The scan runs only when gapMinutes has a value; for example, 5 scans with a 5-minute
        // threshold. Only its Complete flag is kept.
        var scanComplete = gapMinutes is { } minutes &&
            AmmbHeaderReader.ScanGaps(handle, header, TimeSpan.FromMinutes(minutes)).Complete;
        // LengthMatches is true when the header's record region ends within the file's actual
        // length.
        return new DataFileHeaderResponse
        {
            Path = ToRelative(DataFolder, fullPath),
            Bytes = info.Length,
            LastWriteUtc = info.LastWriteTimeUtc,
            Version = header.Version,
            RecordCount = header.RecordCount,
            TimeZone = header.TimezoneId,
            RecordTypeCode = (int)header.RecordType,
            RecordType = AmmbHeaderReader.RecordTypeName(header.RecordType),
            Timeframe = AmmbHeaderReader.TimeframeName(header.Timeframe) ?? string.Empty,
            FirstUtc = range?.FirstUtc,
            LastUtc = range?.LastUtc,
            LengthMatches = header.RecordRegionEnd <= info.Length,
            EmbeddedDataBasis = ProviderCatalog.ExactPriceBasis(),
            Gaps = new DataFileGapSummaryDto { ScanComplete = scanComplete }
        };
    }

    /// <summary>
    /// For each requested symbol: the local file it already has, where a download would write it,
    /// and the records and bytes the requested range is expected to take.
    /// </summary>
    public DataDownloadPreviewResponse Preview(DataDownloadPreviewRequest request, string resolution)
    {
        var provider = NormalizeProvider(request.Provider);
        // Both dates are counted, so from the 1st to the 3rd gives 3 days. A ToDate earlier than
        // FromDate gives zero or fewer days.
        var days = (request.ToDate.Date - request.FromDate.Date).Days + 1;
        var items = new List<DataDownloadPreviewItemDto>();
        // Blank symbols are dropped and the rest are trimmed. Duplicates that differ only in case
        // keep their first spelling.
        foreach (var symbol in request.Symbols.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // ExistingPath is null when no local file is found, but TargetPath is always computed.
            var existing = ResolveHistoricalDataPath(provider, resolution, symbol, request.Market, null);
            var summary = ReadSummary(existing);
            // If ExpectedBarsPerDay gives 390 and days is 3, records is 1170, and the byte
            // estimate is 1170 times BytesPerRecord.
            long? records = ExpectedBarsPerDay(provider, resolution, request.AssetClass) * (long)days;
            items.Add(new DataDownloadPreviewItemDto
            {
                Symbol = symbol,
                ExistingPath = existing == null ? null : ToRelative(DataFolder, existing),
                TargetPath = HistoricalDataPath(provider, resolution, symbol, request.Market, request.AssetClass),
                LocalFirstUtc = summary?.FirstUtc,
                LocalLastUtc = summary?.LastUtc,
                EstimatedRecords = records,
                EstimatedBytes = records * BytesPerRecord(provider, resolution)
            });
        }
        return new DataDownloadPreviewResponse { Provider = provider, Resolution = resolution, Items = items };
    }

    private sealed record SymbolLoadResult(string Symbol, string Market, DataSymbolEntry[] Entries);
}
