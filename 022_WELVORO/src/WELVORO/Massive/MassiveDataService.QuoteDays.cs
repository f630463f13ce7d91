/*
 * Reads Massive test-window JSON fields, quote flat files and request URLs, turning them into
 * validated values, per-symbol quote archives and request hashes. On the archive path,
 * GetSymbolsForDayAsync fetches one market day's quote file as a single ArchiveEntry.
 * WriteTicksAsync then decompresses each entry's CSV and builds a parser from that file's own
 * header with CreateQuoteTickParser. It sends each wanted symbol's ticks to one ArchiveWriter per
 * symbol. The writer and manifest maps persist across all sources, so a symbol's archive spans
 * every file before its manifest is written once at the end. BuildRequestUrl canonicalises a
 * request's query and hashes it, so the same parameters in any order give the same key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Configuration;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;
using Archive;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Returns null only when the property is absent. A value that is present but not a JSON
    /// number, does not fit in Int64 (such as 1.5), or is negative throws InvalidDataException with
    /// one shared message. For example, {} gives null, {"n": 7} gives 7 and {"n": -3} throws.
    /// </summary>
    private static long? GetOptionalInt64(JsonElement element, string propertyName)
    {
        JsonElement jsonElement;
        long value;
        if (!element.TryGetProperty(propertyName, out jsonElement))
        {
            return null;
        }
        if (jsonElement.ValueKind != JsonValueKind.Number)
        {
            throw new InvalidDataException("Massive stock test-window field '" + propertyName + "' is not a non-negative integer.");
        }
        if (!jsonElement.TryGetInt64(out value))
        {
            throw new InvalidDataException("Massive stock test-window field '" + propertyName + "' is not a non-negative integer.");
        }
        if (value < 0)
        {
            throw new InvalidDataException("Massive stock test-window field '" + propertyName + "' is not a non-negative integer.");
        }
        return value;
    }

    /// <summary>
    /// Applies the same checks as GetOptionalInt64, then narrows with checked. So 3000000000 passes
    /// the Int64 checks but throws OverflowException rather than InvalidDataException.
    /// </summary>
    private static int? GetOptionalInt32(JsonElement element, string propertyName)
    {
        long? value = GetOptionalInt64(element, propertyName);
        if (!value.HasValue)
        {
            return null;
        }
        long rawValue = value.GetValueOrDefault();
        return checked((int)rawValue);
    }

    /// <summary>
    /// Returns null when the property is absent. The kind and length checks run before enumeration,
    /// so a non-array or an array of 4097 elements is rejected before any element is converted. The
    /// reader carries the property name into the per-element ReadInt32 delegate.
    /// </summary>
    private static int[]? GetInt32Array(JsonElement element, string propertyName)
    {
        ArrayPropertyReader reader = new ArrayPropertyReader();
        reader.SourceName = propertyName;
        JsonElement jsonElement;
        if (!element.TryGetProperty(reader.SourceName, out jsonElement))
        {
            return null;
        }
        if (jsonElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Massive stock test-window field '" + reader.SourceName + "' is not an array of at most 4096 dates.");
        }
        if (jsonElement.GetArrayLength() > 4096)
        {
            throw new InvalidDataException("Massive stock test-window field '" + reader.SourceName + "' is not an array of at most 4096 dates.");
        }
        return jsonElement.EnumerateArray().Select(reader.ReadInt32).ToArray();
    }

    /// <summary>
    /// Returns the url unchanged when it has no '?'. Otherwise only the text after the first '?' is
    /// split on '&amp;', and the parameters the predicate accepts are rejoined. If all parameters
    /// are dropped, the result still ends in a bare '?'.
    /// </summary>
    private static string FilterUrlQuery(string url)
    {
        int queryStart = url.IndexOf('?');
        if (queryStart < 0)
        {
            return url;
        }
        IEnumerable<string> parameters = url.Substring(queryStart + 1).Split('&').Where(DelegateCache.Instance.IsNotApiKeyParam);
        return url.Substring(0, queryStart) + "?" + string.Join('&', parameters);
    }

    private static void EnsureDiskSpace(string path)
    {
        // Free space exactly equal to the reserve passes; only a strictly smaller amount throws.
        if (StorageVolume.ForPath(path).AvailableBytes < FilteredArchiveDiskReserve)
        {
            throw new IOException("Insufficient local storage for a complete compact quote archive and filtered-trades rebuild.");
        }
    }

    /// <summary>
    /// Brings a symbol's quote day to its compact (execution-core) archive, from the local archive,
    /// and returns that archive's summary.
    /// </summary>
    public Task<MassiveQuoteArchive.Summary> CompactQuoteDayAsync(string ticker, DateTime utcDay, CancellationToken cancellationToken = default(CancellationToken)) =>
        InspectExecutionCoreArchiveAsync(ticker, utcDay, cancellationToken);

    /// <summary>
    /// A null mode accepts every manifest. Otherwise the manifest's execution-core flag must equal
    /// whether the mode is ExecutionCore, so any other mode accepts only manifests that are not
    /// execution-core.
    /// </summary>
    private static bool MatchesStorageMode(MassiveQuoteArchive.ArchiveManifest manifest, MassiveQuoteStorageMode? mode)
    {
        if (!mode.HasValue)
        {
            return true;
        }
        return MassiveQuoteArchive.IsExecutionCoreDescriptor(manifest) == (mode == MassiveQuoteStorageMode.ExecutionCore);
    }

    /// <summary>Writes the execution-core archive derived from a verified full archive.</summary>
    private static Task<MassiveQuoteArchive.ArchiveManifest> WriteArchiveAsync(string directory, MassiveQuoteArchive.ArchiveManifest entry, CancellationToken cancellationToken) =>
        DeriveExecutionCoreArchiveAsync(entry, directory, cancellationToken);

    /// <summary>Downloads the given tickers as the request asks, one symbol at a time.</summary>
    private Task<MassiveDownloadResult> DownloadTickersAsync(IReadOnlyList<string> tickers, MassiveDownloadRequest request, Action<MassiveDownloadProgressEvent> progress, CancellationToken cancellationToken) =>
        DownloadSymbolsAsync(request, [.. tickers], progress, cancellationToken);

    /// <summary>
    /// The quote flat file of a market day, fetched and verified through its archive receipt, with
    /// the span it covers.
    /// </summary>
    private async Task<List<ArchiveEntry>> GetSymbolsForDayAsync(DateTime startDate, CancellationToken cancellationToken)
    {
        string dataset = Resources.Messages.bI();
        MassiveMarketArchiveReceipt receipt = await DownloadMarketArchiveDayAsync(dataset, startDate, cancellationToken).ConfigureAwait(false);
        (DateTime fromUtc, DateTime toUtc) = GetDayRange(receipt.DayUtc, dataset);
        return [new ArchiveEntry(fromUtc, toUtc, receipt)];
    }

    /// <summary>
    /// Reads the quote flat files of a day and writes each wanted symbol's ticks into its quote
    /// archive, in blocks of at most 50,000 ticks. Returns the ticks written and, per symbol, the
    /// archive directory.
    /// </summary>
    private async Task<(long ExportCount, Dictionary<string, string> SourceRows)> WriteTicksAsync(IReadOnlyList<ArchiveEntry> sources, DateTime fromDate, IReadOnlyCollection<string> symbols, string archiveName, CancellationToken cancellationToken, MassiveQuoteStorageMode storageMode = MassiveQuoteStorageMode.Full)
    {
        // One context is shared by every writer, so all archives of this call use the same date,
        // storage mode, root and cancellation token.
        var context = new ArchiveContext { Date = fromDate, StorageMode = storageMode, RootDirectory = archiveName, CancellationToken = cancellationToken };
        // Both maps outlive the per-source loop, so a ticker seen in several files keeps one
        // writer and one manifest. Ordinal keys mean tickers differing only in case get separate
        // archives.
        var writers = new Dictionary<string, ArchiveWriter>(StringComparer.Ordinal);
        var archives = new Dictionary<string, MassiveQuoteArchive.ArchiveManifest>(StringComparer.Ordinal);
        long exported = 0;
        foreach (ArchiveEntry source in sources)
        {
            await using var file = OpenReadStream(source.Source.SourcePath);
            await using var gzip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Decompress);
            using var reader = new StreamReader(gzip);
            string? header = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            // A file with no header line holds no ticks and is skipped entirely, including the
            // writer flush below.
            if (header is null)
                continue;
            // The parser is built from this file's own header, so column positions are resolved
            // per file rather than assumed.
            Func<string, MassiveQuoteTick> parse = CreateQuoteTickParser(header);
            var export = new ExportContext { Window = source };
            for (string? line; (line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) is not null;)
            {
                if (line.Length == 0)
                    continue;
                MassiveQuoteTick tick = parse(line);
                // Membership uses the symbols collection's own comparer, which may differ from the
                // ordinal keys of the writer maps.
                if (!symbols.Contains(tick.Ticker))
                    continue;
                if (!writers.TryGetValue(tick.Ticker, out ArchiveWriter? writer))
                {
                    // The first wanted tick of a ticker opens its archive; tickers with no wanted
                    // ticks never get a manifest or directory.
                    archives[tick.Ticker] = context.OpenArchive(tick.Ticker);
                    writers[tick.Ticker] = writer = new ArchiveWriter { Symbol = tick.Ticker, Ticks = [], Archives = archives, Context = context };
                }
                // The export context is reused for the whole file, and its writer is switched to
                // the current tick's symbol before each append.
                export.Writer = writer;
                await export.AppendAsync(tick).ConfigureAwait(false);
                exported++;
            }
            // After each source, every writer flushes against that source, including writers whose
            // symbol had no ticks in it.
            foreach (ArchiveWriter writer in writers.Values)
                await writer.WriteAsync(source, isLive: false).ConfigureAwait(false);
        }
        var directories = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach ((string symbol, MassiveQuoteArchive.ArchiveManifest manifest) in archives)
        {
            // The record total is recomputed from the blocks rather than counted during export.
            // The long cast keeps a sum above int's range from overflowing.
            manifest.Records = manifest.Blocks.Sum(static block => (long)block.Records);
            string directory = MassiveQuoteArchive.BuildArchivePath(archiveName, symbol, fromDate);
            await MassiveQuoteArchive.WriteManifestAsync(directory, manifest, true, cancellationToken).ConfigureAwait(false);
            directories[symbol] = directory;
        }
        // The count includes only wanted ticks. The map holds only symbols that had at least one
        // tick.
        return (exported, directories);
    }

    /// <summary>
    /// The timestamp must be positive and inside [day, day + 1) in Unix nanoseconds, and not below
    /// minimumTimestamp when one is given. A timestamp equal to the next day's midnight is
    /// rejected. The symbol argument, not a row column, becomes the tick's ticker.
    /// </summary>
    private static MassiveQuoteTick BuildQuoteTick(IReadOnlyList<string> fields, IReadOnlyDictionary<string, int> columnIndex, IReadOnlyList<string> header, string symbol, DateTime day, long? minimumTimestamp)
    {
        QuoteTickBuildState state = new QuoteTickBuildState();
        state.Columns = fields;
        state.ColumnIndex = columnIndex;
        long timestamp = ParsePositiveInt64Field(state.Columns, state.ColumnIndex[MassiveArchiveSchema.Timestamp], MassiveArchiveSchema.Timestamp);
        if (timestamp < MassiveQuoteArchive.ToUnixNanoseconds(day))
        {
            throw new InvalidDataException("Massive quote timestamp is outside the requested execution window.");
        }
        if (timestamp >= MassiveQuoteArchive.ToUnixNanoseconds(day.AddDays(1.0)))
        {
            throw new InvalidDataException("Massive quote timestamp is outside the requested execution window.");
        }
        if (minimumTimestamp.HasValue && timestamp < minimumTimestamp.GetValueOrDefault())
        {
            throw new InvalidDataException("Massive quote timestamp is outside the requested execution window.");
        }
        decimal bid = state.ReadDecimal(MassiveArchiveSchema.Bid);
        decimal ask = state.ReadDecimal(MassiveArchiveSchema.Ask);
        long bidSize = state.ReadInt64(MassiveArchiveSchema.BidSize);
        long askSize = state.ReadInt64(MassiveArchiveSchema.AskSize);
        // Zero prices and sizes are accepted; only negative values throw.
        if (bid < 0m)
        {
            throw new InvalidDataException("Massive quote bid, ask and sizes must be finite and non-negative.");
        }
        if (ask < 0m)
        {
            throw new InvalidDataException("Massive quote bid, ask and sizes must be finite and non-negative.");
        }
        if (bidSize < 0)
        {
            throw new InvalidDataException("Massive quote bid, ask and sizes must be finite and non-negative.");
        }
        if (askSize < 0)
        {
            throw new InvalidDataException("Massive quote bid, ask and sizes must be finite and non-negative.");
        }
        // Header names are paired with their positions and filtered. Each remaining name is mapped
        // to the row's field, and the map is stored as JSON, or as null when no column qualifies.
        Dictionary<string, string> dictionary = header
            .Select<string, (string, int)>(DelegateCache.Instance.PairWithCount)
            .Where(DelegateCache.Instance.IsUnmountedKind)
            .ToDictionary<(string, int), string, string>(DelegateCache.Instance.GetPairKey, state.ReadField);
        // Nanoseconds divided by 100 give .NET ticks, so 1,550 ns becomes 15 ticks and the last 50
        // ns are dropped from the DateTime. The raw timestamp is kept separately. Optional fields
        // are looked up by column name, so a missing column does not shift the others.
        return new MassiveQuoteTick(symbol, DateTime.UnixEpoch.AddTicks(timestamp / 100), bid, ask, bidSize, askSize, timestamp, ParseOptionalInt64(state.Columns, FindColumnIndex(state.ColumnIndex, new[] { MassiveArchiveSchema.ParticipantTimestamp })), ParseOptionalInt64(state.Columns, FindColumnIndex(state.ColumnIndex, new[] { MassiveArchiveSchema.SequenceNumber })), ParseOptionalInt32(state.Columns, FindColumnIndex(state.ColumnIndex, new[] { MassiveArchiveSchema.BidExchange })), ParseOptionalInt32(state.Columns, FindColumnIndex(state.ColumnIndex, new[] { MassiveArchiveSchema.AskExchange })), ParseOptionalInt32(state.Columns, FindColumnIndex(state.ColumnIndex, new[] { MassiveArchiveSchema.Tape })), ParseIntArray(state.Columns, FindColumnIndex(state.ColumnIndex, new[] { MassiveArchiveSchema.Conditions })), ParseIntArray(state.Columns, FindColumnIndex(state.ColumnIndex, new[] { MassiveArchiveSchema.Indicators })), ((dictionary.Count == 0) ? null : JsonSerializer.Serialize(dictionary)));
    }

    /// <summary>
    /// The header is parsed once. A missing ticker or timestamp column fails here, before any data
    /// line is read. The returned delegate reuses this state for every line of the file.
    /// </summary>
    internal static Func<string, MassiveQuoteTick> CreateQuoteTickParser(string headerLine)
    {
        QuoteTickParserState state = new QuoteTickParserState();
        state.Header = SplitCsvFields(headerLine);
        state.HeaderIndex = BuildHeaderIndex(state.Header);
        state.SymbolIndex = GetRequiredColumnIndex(state.HeaderIndex, MassiveArchiveSchema.Ticker, headerLine);
        state.TimestampIndex = GetRequiredColumnIndex(state.HeaderIndex, MassiveArchiveSchema.Timestamp, headerLine);
        return state.ParseTick;
    }

    /// <summary>
    /// The delayed REST lag is the same TimeSpan as LockTimeout.
    /// </summary>
    public static TimeSpan DelayedStockRestLag => LockTimeout;

    /// <summary>How far behind the wall clock stock REST data is: the delayed lag on a delayed plan.</summary>
    public Task<TimeSpan> GetStockRestDelayAsync(DateTime wallTimeUtc, CancellationToken cancellationToken = default(CancellationToken)) =>
        Task.FromResult(configuration.UsesDelayedLiveWebSocket(null) ? DelayedStockRestLag : TimeSpan.Zero);

    /// <summary>Archives the filtered trades of one symbol's day; see ArchiveFilteredTradeDayAsync.</summary>
    internal Task<ArchivedReceiptRecord> QueryWindowsAsync(DateTime startedAt, IReadOnlyList<MassiveArchiveSecurityWindow> securityWindows, string archivePath, string archiveName, IReadOnlyList<ProbeRecord> entries, CancellationToken cancellationToken, List<CompactTradeArchive.SelectionWindow>? unavailable = null) =>
        ArchiveFilteredTradeDayAsync(archiveName, startedAt, archivePath, securityWindows, entries, unavailable, cancellationToken);

    /// <summary>
    /// Returns the SHA-256 hex of a canonical URL, not a URL. The trailing slash added to the base
    /// makes relativePath resolve under it instead of replacing its last segment.
    /// </summary>
    private string BuildRequestUrl(string relativePath, IReadOnlyDictionary<string, string>? query)
    {
        Uri uri = new Uri(new Uri(configuration.BaseUrl.TrimEnd('/') + "/"), relativePath);
        // Query pairs already in relativePath are split, filtered by key and unescaped, so they
        // compare on equal terms with the caller's unescaped values.
        List<(string, string)> list = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(DelegateCache.Instance.SplitKeyValue)
            .Where(DelegateCache.Instance.IsNotApiKeyPair)
            .Select(DelegateCache.Instance.ToUnescapedPair)
            .ToList();
        KeyIgnoreCaseMatcher matcher;
        if (query != null)
        {
            foreach (KeyValuePair<string, string> item in query)
            {
                // Each supplied key removes existing pairs with the same key, ignoring case,
                // before its own pair is added. A null value becomes an empty string.
                matcher = new KeyIgnoreCaseMatcher();
                matcher.Pair = item;
                list.RemoveAll(matcher.MatchesKeyIgnoreCase);
                list.Add((matcher.Pair.Key, matcher.Pair.Value ?? string.Empty));
            }
        }
        // Sorting by key, ignoring case, and then by value ordinally makes "b=2&A=1" and "A=1&b=2"
        // canonicalise to the same "?A=1&b=2" and hash alike. The '?' is present even with no
        // parameters.
        string canonicalUrl = uri.GetLeftPart(UriPartial.Path) + "?" + string.Join('&', list
            .OrderBy<(string, string), string>(DelegateCache.Instance.QueryKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy<(string, string), string>(DelegateCache.Instance.QueryValue, StringComparer.Ordinal)
            .Select<(string, string), string>(DelegateCache.Instance.EscapedQueryPair));
        return MassiveQuoteArchive.ComputeSha256Hex(Encoding.UTF8.GetBytes(canonicalUrl));
    }
}
