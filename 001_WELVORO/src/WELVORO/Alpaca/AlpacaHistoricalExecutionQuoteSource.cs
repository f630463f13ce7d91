/*
 * Serves top-of-book stock quotes for one-minute windows from an on-disk cache of Alpaca quote
 * pages, downloading and persisting missing pages when allowed. LoadQuotesAsync validates the
 * window and serializes work per window through a striped lock, then FetchQuoteWindowAsync picks
 * the primary or fallback directory, resumes from a partial manifest, replays every stored page
 * through the same parser used for fresh downloads, and appends new pages until the continuation
 * token runs out. Each finished window gets an immutable cache.json whose SHA-256 stamps every
 * returned quote and is recorded in an audit map, so a later load of the same window must see
 * identical bytes.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Alpaca;

/// <summary>
/// Requests every Alpaca quote page overlapping a training window and persists the raw pages before replay consumes the canonical slice.
/// </summary>
public sealed class AlpacaHistoricalExecutionQuoteSource : IHistoricalExecutionQuoteSource
{
    /// <summary>
    /// Prefix of every stamped SourceIdentity and the value reported as ProvenanceIdentity;
    /// changing it changes the identity of every quote served.
    /// </summary>
    private const string ProviderIdentity = "sip-asof-none-original-ns-v1";

    /// <summary>
    /// 256 striped locks shared by all instances in the process; a window key always maps to the
    /// same lock, and unrelated windows may share one and simply wait on each other.
    /// </summary>
    private static readonly SemaphoreSlim[] CacheTransactionLocks = Enumerable.Range(0, 256).Select(_ => new SemaphoreSlim(1, 1)).ToArray();

    /// <summary>
    /// Camel-case naming defines the on-disk manifest layout; the same options must be used for
    /// reading and writing or existing caches stop deserializing.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestSerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Accepts only whole-second UTC timestamps with a fractional part and a trailing Z, capturing
    /// the seconds body and the fractional digits separately.
    /// </summary>
    private static readonly Regex NanosecondRegex = new(
        @"^(?<body>\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2})\.(?<fraction>\d+)Z$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly AlpacaDataService _service;
    private readonly string _cacheDirectory;
    private readonly string? _fallbackCacheDirectory;
    private readonly bool _downloadMissingQuotes;
    /// <summary>
    /// Audit record per window key of the last cache.json consumed, used to detect a window whose
    /// bytes changed between loads.
    /// </summary>
    private readonly ConcurrentDictionary<string, HistoricalQuoteWindowAudit> _consumedWindows = new(StringComparer.Ordinal);

    /// <summary>
    /// Minimum free space a cache directory must have before pages are written there; init-only so
    /// it can be set in an object initializer within the assembly.
    /// </summary>
    internal long ReserveBytes
    {
        get { return _reserveBytes; }
        init { _reserveBytes = value; }
    }

    /// <summary>
    /// Free-space probe for a path; replaceable at construction, and by default reads the free
    /// space of the drive holding the path.
    /// </summary>
    internal Func<string, long> AvailableSpaceBytes
    {
        get { return _availableSpaceBytes; }
        init { _availableSpaceBytes = value; }
    }

    /// <summary>
    /// Default reserve of 60 GiB.
    /// </summary>
    private readonly long _reserveBytes = 60L * 1024L * 1024L * 1024L;
    private readonly Func<string, long> _availableSpaceBytes = path =>
        new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;

    /// <summary>
    /// Creates a source using the production Alpaca service and an explicit cache directory.
    /// The optional fallback is a validated mirror for roots where Git data and replay input must be separated.
    /// </summary>
    public AlpacaHistoricalExecutionQuoteSource(AlpacaDataService service, string cacheDirectory, bool downloadMissingQuotes = true, string? fallbackCacheDirectory = null)
    {
        // Both directories are made absolute so later path comparisons and combinations do not
        // depend on the current directory.
        _service = service ?? throw new ArgumentNullException(nameof(service));
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheDirectory);
        _cacheDirectory = Path.GetFullPath(cacheDirectory);
        // A blank fallback counts as no fallback, which makes SelectWritableDirectory throw
        // instead of migrating when space runs short.
        _fallbackCacheDirectory = string.IsNullOrWhiteSpace(fallbackCacheDirectory) ? null : Path.GetFullPath(fallbackCacheDirectory);
        _downloadMissingQuotes = downloadMissingQuotes;
    }

    /// <inheritdoc />
    public string ProvenanceIdentity => ProviderIdentity;

    /// <inheritdoc />
    public IReadOnlyList<HistoricalQuoteWindowAudit> GetConsumedWindows()
    {
        // Ordered by window start and then ticker so the audit list is stable regardless of the
        // order in which concurrent loads finished.
        return _consumedWindows.Values
            .OrderBy(window => window.StartUtc)
            .ThenBy(window => window.Symbol, StringComparer.Ordinal)
            .ToArray();
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<HistoricalExecutionQuote> LoadQuotesAsync(
        Symbol symbol,
        DateTime startUtc,
        DateTime endUtc,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Only exact one-minute UTC windows that start on a minute boundary at or after the epoch
        // are accepted; ToNanoseconds relies on the epoch bound to keep values non-negative.
        if (startUtc.Kind != DateTimeKind.Utc ||
            endUtc.Kind != DateTimeKind.Utc ||
            startUtc.Ticks % TimeSpan.TicksPerMinute != 0L ||
            endUtc - startUtc != TimeSpan.FromMinutes(1) ||
            startUtc < DateTime.UnixEpoch)
        {
            throw new ArgumentException("Quote-source times must be UTC one-minute bar-open boundaries spanning exactly one minute after the Unix epoch.");
        }
        // Ticker must start with an uppercase letter and have at most 32 characters of uppercase
        // letters, digits, dots or hyphens, which keeps it safe to use as a directory name in the
        // window key.
        if (!Regex.IsMatch(symbol.Ticker, @"^[A-Z][A-Z0-9.-]{0,31}$", RegexOptions.CultureInvariant) || symbol.AssetClass != AssetClass.Equity)
            throw new ArgumentException("The SIP quote source supports valid stock symbols only.");

        // Key shaped like TICKER/yyyyMMddHHmmss; it names the cache subdirectory and the audit
        // entry, so the same window always lands in the same place.
        var windowKey = string.Concat(symbol.Ticker, "/", startUtc.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
        // Ordinal string hashes are consistent within a process, so concurrent loads of one window
        // always contend on the same lock; the uint cast keeps a negative hash from producing a
        // negative index.
        var transactionLock = CacheTransactionLocks[(int)((uint)StringComparer.Ordinal.GetHashCode(windowKey) % (uint)CacheTransactionLocks.Length)];
        await transactionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        List<HistoricalExecutionQuote> quotes;
        try
        {
            // The whole window is fetched and cached while the lock is held, so two loads of one
            // window never write the same page files or manifest at once.
            quotes = await FetchQuoteWindowAsync(symbol, startUtc, endUtc, windowKey, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            transactionLock.Release();
        }

        // Quotes are yielded only after the lock is released, so a slow consumer does not block
        // other loads that hash to the same lock.
        foreach (var quote in quotes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return quote;
        }
    }

    private async Task<List<HistoricalExecutionQuote>> FetchQuoteWindowAsync(
        Symbol symbol,
        DateTime startUtc,
        DateTime endUtc,
        string windowKey,
        CancellationToken cancellationToken)
    {
        // Relative layout is asof-none/TICKER/timestamp, identical under the primary and fallback
        // roots so files can be mirrored between them.
        var relativeDirectory = Path.Combine("asof-none", windowKey.Replace('/', Path.DirectorySeparatorChar));
        var primaryDirectory = Path.Combine(_cacheDirectory, relativeDirectory);
        var fallbackDirectory = _fallbackCacheDirectory == null ? null : Path.Combine(_fallbackCacheDirectory, relativeDirectory);
        // Preference order: primary with a finished manifest, fallback with a finished manifest,
        // primary with an in-progress directory, fallback with one, and finally a fresh primary
        // directory.
        var cacheDirectory = File.Exists(Path.Combine(primaryDirectory, "cache.json")) ? primaryDirectory
            : fallbackDirectory is not null && File.Exists(Path.Combine(fallbackDirectory, "cache.json")) ? fallbackDirectory
            : Directory.Exists(primaryDirectory) ? primaryDirectory
            : fallbackDirectory is not null && Directory.Exists(fallbackDirectory) ? fallbackDirectory
            : primaryDirectory;

        // A window counts as complete only when cache.json exists; a directory holding just a
        // partial manifest and pages is resumed, not trusted.
        var isComplete = File.Exists(Path.Combine(cacheDirectory, "cache.json"));
        if (!isComplete)
        {
            // With downloading disabled, any incomplete window is fatal instead of being filled
            // from the service.
            if (!_downloadMissingQuotes)
            {
                throw new InvalidDataException(string.Concat(
                    "Alpaca SIP quote cache is missing or incomplete. Load quote cache before replay; live market data cannot be used to backfill training: ",
                    windowKey,
                    "."));
            }

            // Before the first write the target may move to the fallback if the chosen directory
            // lacks the reserve.
            cacheDirectory = SelectWritableDirectory(cacheDirectory, fallbackDirectory);
            Directory.CreateDirectory(cacheDirectory);
        }

        // Complete windows read the immutable manifest; incomplete ones resume from the partial
        // manifest, or start fresh when none exists yet.
        var manifestPath = Path.Combine(cacheDirectory, isComplete ? "cache.json" : "cache.partial.json");
        CacheManifest manifest;
        if (File.Exists(manifestPath))
        {
            manifest = JsonSerializer.Deserialize<CacheManifest>(await File.ReadAllBytesAsync(manifestPath, cancellationToken), ManifestSerializerOptions)
                ?? throw new InvalidDataException("Alpaca SIP quote cache manifest could not be deserialized.");
        }
        else
        {
            // A fresh manifest has no pages, no token and Complete false, which
            // ReadCachedWindowAsync accepts and the download loop then fills.
            manifest = new CacheManifest
            {
                Symbol = symbol.Ticker,
                StartUtc = startUtc,
                EndUtc = endUtc
            };
        }

        // Rejects a manifest from another symbol, window, feed or format version before any page
        // is trusted.
        ValidateManifest(manifest, symbol.Ticker, startUtc, endUtc);
        if (isComplete && !manifest.Complete)
            throw new InvalidDataException("A completed Alpaca SIP quote cache manifest is not marked complete.");

        // Every stored page is re-hashed and re-parsed, so resumed downloads continue from
        // verified records and the last timestamp is known for ordering.
        var records = await ReadCachedWindowAsync(cacheDirectory, manifest, symbol, cancellationToken).ConfigureAwait(false);

        while (!manifest.Complete)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Caps a window at 1000 pages so a service that never ends its continuation cannot
            // loop forever.
            if (manifest.Pages.Count >= 1000)
                throw new InvalidDataException("Alpaca SIP quote window exceeded the page limit.");

            // Checked on every page, so a download can switch to the fallback midway;
            // SelectWritableDirectory copies the pages already written so the chain stays whole in
            // one directory.
            cacheDirectory = SelectWritableDirectory(cacheDirectory, fallbackDirectory);
            var requestToken = manifest.NextPageToken;
            var response = await _service.GetDailyBarsPageAsync(
                symbol.Ticker,
                ToNanoseconds(startUtc),
                ToNanoseconds(endUtc),
                requestToken,
                cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(response.Json);
            // The last cached or downloaded timestamp is passed in so quotes must stay
            // non-decreasing across page boundaries, not just within one page.
            var quotes = ParseQuotePage(
                document.RootElement,
                symbol,
                ToNanoseconds(startUtc),
                ToNanoseconds(endUtc),
                records.LastOrDefault()?.SourceTimestampNanoseconds,
                out var next);
            // A continuation equal to the token just sent, or to any earlier page's request token,
            // would revisit pages already stored.
            if (next != null && (next == requestToken || manifest.Pages.Any(page => page.RequestPageToken == next)))
                throw new InvalidDataException("Alpaca SIP quote-page continuation repeated.");

            // The raw response is stored compressed and hashed, so replay re-parses exactly the
            // bytes the service returned.
            var compressed = Compress(response.Json);
            // Page files are numbered from 1 with six digits, which ReadCachedWindowAsync requires
            // to match the page's position in the manifest.
            var page = new CachedPage
            {
                Path = $"page-{manifest.Pages.Count + 1:D6}.json.gz",
                Sha256 = Sha256(compressed),
                Records = quotes.Count,
                FirstNs = quotes.FirstOrDefault()?.SourceTimestampNanoseconds,
                LastNs = quotes.LastOrDefault()?.SourceTimestampNanoseconds,
                RequestPageToken = requestToken,
                NextPageToken = next,
                Headers = new Dictionary<string, string>(response.Headers),
                FetchedAtUtc = DateTime.UtcNow
            };
            // Page files are write-once: an identical existing file is kept and a different one
            // throws.
            await WriteCacheFileAsync(Path.Combine(cacheDirectory, page.Path), compressed, true, cancellationToken).ConfigureAwait(false);
            // Reading the page back and re-hashing confirms the stored bytes match the manifest
            // entry before the manifest refers to them.
            if (Sha256(await File.ReadAllBytesAsync(Path.Combine(cacheDirectory, page.Path), cancellationToken)) != page.Sha256)
                throw new InvalidDataException("Alpaca SIP quote page changed while it was being written.");

            // The partial manifest is updated only after its page is on disk, so an interrupted
            // run resumes from the last page that was fully written.
            manifest.Pages.Add(page);
            manifest.NextPageToken = next;
            // The window is finished exactly when the service returns no continuation token.
            manifest.Complete = next == null;
            await WriteCacheFileAsync(
                Path.Combine(cacheDirectory, "cache.partial.json"),
                JsonSerializer.SerializeToUtf8Bytes(manifest, ManifestSerializerOptions),
                false,
                cancellationToken).ConfigureAwait(false);
            records.AddRange(quotes);
        }

        // Written only once per directory; a complete window reloaded later skips this and hashes
        // the existing file.
        var completeManifestPath = Path.Combine(cacheDirectory, "cache.json");
        if (!File.Exists(completeManifestPath))
        {
            await WriteCacheFileAsync(
                completeManifestPath,
                JsonSerializer.SerializeToUtf8Bytes(manifest, ManifestSerializerOptions),
                true,
                cancellationToken).ConfigureAwait(false);
        }

        // Hashing the stored manifest bytes, which list every page hash, gives one fingerprint for
        // the whole window.
        var sourceSha256 = Sha256(await File.ReadAllBytesAsync(completeManifestPath, cancellationToken));
        // Ordinals number quotes across all pages in the order they arrived, so a quote's position
        // is reproducible from the same cache.
        var stamped = records
            .Select((quote, index) => quote with
            {
                SourceIdentity = ProviderIdentity + ":" + sourceSha256,
                SourceRecordOrdinal = index,
                SourceOrdinalBasis = "provider-page-arrival-v1"
            })
            .ToList();

        var audit = new HistoricalQuoteWindowAudit
        {
            Symbol = symbol.Ticker,
            StartUtc = startUtc,
            EndUtc = endUtc,
            CacheFile = completeManifestPath,
            Sha256 = sourceSha256,
            Records = records.Count,
            RawPageSha256s = manifest.Pages.Select(page => page.Sha256).ToArray()
        };
        // A second load of the same window must produce the same manifest hash; a mismatch means
        // the cached data changed during the run.
        if (_consumedWindows.TryGetValue(windowKey, out var consumed) && consumed.Sha256 != sourceSha256)
            throw new InvalidDataException("An Alpaca SIP quote window changed during consumption");
        _consumedWindows[windowKey] = audit;
        return stamped;
    }

    private string SelectWritableDirectory(string directory, string? fallback)
    {
        // The current directory is kept while its free space is at least ReserveBytes.
        if (AvailableSpaceBytes(directory) >= ReserveBytes)
            return directory;

        // Migration needs a distinct fallback that itself has the reserve; comparing directories
        // ignoring case treats differently cased paths to the same folder as no fallback.
        if (fallback == null ||
            string.Equals(directory, fallback, StringComparison.OrdinalIgnoreCase) ||
            AvailableSpaceBytes(fallback) < ReserveBytes)
        {
            throw new IOException("Insufficient free space for the Alpaca SIP quote cache and no usable fallback directory.");
        }

        Directory.CreateDirectory(fallback);
        if (Directory.Exists(directory))
        {
            // Temporary files are skipped because they are unfinished writes; each finished file
            // is copied once, or compared by hash if the mirror already has it.
            foreach (var source in Directory.EnumerateFiles(directory).Where(file => !file.EndsWith(".tmp", StringComparison.Ordinal)))
            {
                var target = Path.Combine(fallback, Path.GetFileName(source));
                if (File.Exists(target))
                {
                    if (Sha256(File.ReadAllBytes(target)) != Sha256(File.ReadAllBytes(source)))
                        throw new InvalidDataException("Alpaca SIP quote-cache file differs from its fallback mirror.");
                }
                else
                {
                    File.Copy(source, target);
                }
            }
        }

        // After migration all further writes for the window go to the fallback.
        return fallback;
    }

    private static async Task<List<HistoricalExecutionQuote>> ReadCachedWindowAsync(
        string cacheKey,
        CacheManifest manifest,
        Symbol symbol,
        CancellationToken cancellationToken)
    {
        // Rebuilds the window from stored pages, checking every page against its manifest entry
        // and the chain of continuation tokens before returning.
        var records = new List<HistoricalExecutionQuote>();
        string? expected = null;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < manifest.Pages.Count; index++)
        {
            var page = manifest.Pages[index];
            // Page N must have been requested with the token returned by page N-1 (null for the
            // first page) and be named with its 1-based index.
            if (page.RequestPageToken != expected || page.Path != $"page-{index + 1:D6}.json.gz")
                throw new InvalidDataException("Alpaca SIP quote-page chain is discontinuous.");
            var compressed = await File.ReadAllBytesAsync(Path.Combine(cacheKey, page.Path), cancellationToken).ConfigureAwait(false);
            if (Sha256(compressed) != page.Sha256)
                throw new InvalidDataException("Alpaca SIP quote page failed its integrity check.");

            using var input = new MemoryStream(compressed);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var document = await JsonDocument.ParseAsync(gzip, default, cancellationToken).ConfigureAwait(false);
            var quotes = ParseQuotePage(
                document.RootElement,
                symbol,
                ToNanoseconds(manifest.StartUtc),
                ToNanoseconds(manifest.EndUtc),
                records.LastOrDefault()?.SourceTimestampNanoseconds,
                out var continuation);
            // The parsed page must reproduce the recorded count, first and last timestamps and
            // continuation; a continuation must not repeat, and only the last page may end the
            // chain.
            if (quotes.Count != page.Records ||
                quotes.FirstOrDefault()?.SourceTimestampNanoseconds != page.FirstNs ||
                quotes.LastOrDefault()?.SourceTimestampNanoseconds != page.LastNs ||
                continuation != page.NextPageToken ||
                (continuation is not null && !seen.Add(continuation)) ||
                (continuation is null && index + 1 != manifest.Pages.Count))
            {
                throw new InvalidDataException("Alpaca SIP quote page evidence does not match its request arguments.");
            }

            records.AddRange(quotes);
            expected = continuation;
        }
        // The manifest's stored token must equal the last page's continuation, and Complete must
        // be true only when at least one page exists and the chain ended.
        if (manifest.NextPageToken != expected || manifest.Complete != (manifest.Pages.Count > 0 && expected == null))
            throw new InvalidDataException("Alpaca SIP quote-page continuation differs from its manifest.");

        return records;
    }

    /// <summary>
    /// Persisted window manifest; the fixed default values form the provenance that
    /// ValidateManifest requires to match.
    /// </summary>
    private sealed class CacheManifest
    {
        public int Version { get; set; } = 1;
        public string Provider { get; set; } = "alpaca";
        public string Feed { get; set; } = "sip";
        public string SymbolMapping { get; set; } = "original";
        public string SourcePolicy { get; set; } = "asof-none";
        public string Symbol { get; set; } = "";
        public DateTime StartUtc { get; set; }
        public DateTime EndUtc { get; set; }
        public bool Complete { get; set; }
        public string? NextPageToken { get; set; }
        public List<CachedPage> Pages { get; set; } = new();
    }

    /// <summary>
    /// Per-page evidence used to re-verify a stored page: file hash, record count, first and last
    /// timestamps and the tokens linking it to its neighbours.
    /// </summary>
    private sealed class CachedPage
    {
        public string Path { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long Records { get; set; }
        public long? FirstNs { get; set; }
        public long? LastNs { get; set; }
        public string? RequestPageToken { get; set; }
        public string? NextPageToken { get; set; }
        public Dictionary<string, string> Headers { get; set; } = new();
        public DateTime FetchedAtUtc { get; set; }
    }

    private static void ValidateManifest(CacheManifest manifest, string symbol, DateTime startUtc, DateTime endUtc)
    {
        // Each provenance field must equal its default and the symbol and window must match the
        // request exactly.
        if (manifest.Version != 1 || manifest.Provider != "alpaca" || manifest.Feed != "sip" || manifest.SymbolMapping != "original" || manifest.SourcePolicy != "asof-none" || manifest.Symbol != symbol || manifest.StartUtc != startUtc || manifest.EndUtc != endUtc)
        {
            throw new InvalidDataException("Alpaca SIP quote cache manifest does not match the requested provenance and window.");
        }
    }

    /// <summary>
    /// Parses one service response, rejecting quotes outside [start, end), quotes earlier than the
    /// previous one, negative values and missing exchange or tape fields, and returns the
    /// continuation token through next.
    /// </summary>
    internal static List<HistoricalExecutionQuote> ParseQuotePage(
        JsonElement root,
        Symbol symbol,
        long startNanoseconds,
        long endNanoseconds,
        long? previousNanoseconds,
        out string? next)
    {
        var symbolElement = root.GetProperty("symbol");
        if (symbolElement.GetString() != symbol.Ticker)
            throw new InvalidDataException("Alpaca returned a quote for a different requested symbol.");

        var result = new List<HistoricalExecutionQuote>();
        var quotesElement = root.GetProperty("quotes");
        var kind = quotesElement.ValueKind;
        if (kind != JsonValueKind.Array && kind != JsonValueKind.Null)
            throw new InvalidDataException("Alpaca returned a quote list that is not an array.");
        // A null quote list is treated as an empty page.
        var quotes = kind == JsonValueKind.Null
            ? Enumerable.Empty<JsonElement>()
            : quotesElement.EnumerateArray();
        foreach (var quote in quotes)
        {
            var timestamp = ParseTimestampNanoseconds(quote.GetProperty("t").GetString() ?? "");
            var bid = ParseDecimal(quote.GetProperty("bp"));
            var ask = ParseDecimal(quote.GetProperty("ap"));
            var bidSize = quote.GetProperty("bs").GetInt64();
            var askSize = quote.GetProperty("as").GetInt64();
            // The window end is exclusive and equal timestamps are allowed, so quotes must be
            // non-decreasing, not strictly increasing.
            if (timestamp < startNanoseconds ||
                timestamp >= endNanoseconds ||
                (previousNanoseconds.HasValue && timestamp < previousNanoseconds.Value) ||
                bid < 0m ||
                ask < 0m ||
                bidSize < 0L ||
                askSize < 0L)
            {
                throw new InvalidDataException("Alpaca returned an invalid top-of-book quote.");
            }

            var conditions = quote.GetProperty("c").EnumerateArray()
                .Select(value => value.GetString() ?? throw new InvalidDataException("Alpaca returned a null SIP quote condition."))
                .ToArray();
            foreach (var field in new[] { "bx", "ax", "z" })
            {
                var value = quote.GetProperty(field).GetString();
                if (value == null || value.Length <= 0)
                    throw new InvalidDataException("Alpaca returned a quote without exchange or tape identifiers.");
            }

            // Checks run in order, so the first match wins: a zero bid or ask beats crossed,
            // crossed beats zero size, and only a single "R" condition on an otherwise sound quote
            // is "normal-sip".
            var classification = bid == 0m || ask == 0m
                ? "one-sided-zero-bid"
                : ask < bid
                    ? "crossed-sip"
                    : bidSize == 0L || askSize == 0L
                        ? "zero-size-sip"
                        : conditions.Length != 1 || conditions[0] != "R"
                            ? "unclassified-quote-condition"
                            : "normal-sip";

            result.Add(new HistoricalExecutionQuote
            {
                Symbol = symbol,
                SourceTimestampNanoseconds = timestamp,
                Bid = bid,
                Ask = ask,
                BidSize = bidSize,
                AskSize = askSize,
                Conditions = conditions,
                Classification = classification
            });
            // Carries the ordering check from each quote to the next within the page.
            previousNanoseconds = timestamp;
        }

        // The continuation field must be present even when null, so a truncated response is not
        // mistaken for the last page.
        if (!root.TryGetProperty("next_page_token", out var token))
            throw new InvalidDataException("Alpaca returned a quote page without a continuation field.");
        next = token.ValueKind == JsonValueKind.Null ? null : token.GetString();
        // A non-null continuation must be non-blank and follow at least one quote; otherwise the
        // download could loop on empty pages.
        if (next != null && (string.IsNullOrWhiteSpace(next) || result.Count == 0))
            throw new InvalidDataException("Alpaca returned an empty quote continuation.");
        return result;
    }

    internal static long ParseTimestampNanoseconds(string value)
    {
        var match = NanosecondRegex.Match(value);
        if (!match.Success)
            throw new InvalidDataException($"Unsupported Alpaca timestamp precision or format: {value}.");

        // The whole-second part is parsed as UTC and the fraction is added separately, because
        // DateTimeOffset keeps only 100-nanosecond ticks.
        var instant = DateTimeOffset.ParseExact(
            match.Groups["body"].Value,
            "yyyy-MM-dd'T'HH:mm:ss",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        // The fraction is right-padded to nanoseconds, so ".5" becomes 500000000 and ".000001"
        // becomes 1000.
        var fraction = long.Parse(match.Groups["fraction"].Value.PadRight(9, '0'), CultureInfo.InvariantCulture);
        // Checked arithmetic throws instead of wrapping for instants too large to fit in signed
        // 64-bit nanoseconds.
        return checked(instant.ToUnixTimeSeconds() * 1_000_000_000L + fraction);
    }

    private static decimal ParseDecimal(JsonElement element)
    {
        var raw = element.GetRawText();
        // The raw JSON text is parsed rather than a double so the value is exact when it can be.
        if (!decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            throw new InvalidDataException("Alpaca returned a non-numeric quote value.");

        var rawDecimal = ParseMantissaAndScale(raw);
        var roundTrip = ParseMantissaAndScale(parsed.ToString(CultureInfo.InvariantCulture));
        var scale = Math.Max(rawDecimal.Scale, roundTrip.Scale);
        // Both forms are brought to a common scale as integers; any digit lost when decimal
        // rounded the raw text makes the products differ and the price is rejected.
        if (rawDecimal.Mantissa * BigInteger.Pow(10, scale - rawDecimal.Scale) != roundTrip.Mantissa * BigInteger.Pow(10, scale - roundTrip.Scale))
            throw new InvalidDataException("Alpaca returned a quote price that cannot be represented exactly by the canonical decimal type.");
        return parsed;
    }

    internal static (BigInteger Mantissa, int Scale) ParseMantissaAndScale(string input)
    {
        // Splits a numeric literal into an integer mantissa and a power-of-ten scale; for "2.5e1"
        // the fraction length is 1 and the exponent 1, giving mantissa 25 and scale 0.
        var parts = input.Split('e', 'E');
        var coefficient = parts[0];
        var decimalIndex = coefficient.IndexOf('.');
        var fractionLength = decimalIndex < 0 ? 0 : coefficient.Length - decimalIndex - 1;
        var exponent = parts.Length == 2 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 0;
        var scale = fractionLength - exponent;
        // Scale is bounded so BigInteger.Pow in ParseDecimal cannot be driven to enormous sizes.
        if (Math.Abs((long)scale) > 1000)
            throw new InvalidDataException("Alpaca returned a quote price with an extreme exponent.");
        // Removing the dot leaves the sign and digits, so "-1.50" becomes mantissa -150 with scale
        // 2.
        var digits = coefficient.Replace(".", "", StringComparison.Ordinal);
        return (BigInteger.Parse(digits, CultureInfo.InvariantCulture), scale);
    }

    private static long ToNanoseconds(DateTime time)
    {
        // One tick is 100 ns, so a one-minute window spans 600000000 ticks, or 60000000000 ns.
        return checked((time.Ticks - DateTime.UnixEpoch.Ticks) * 100L);
    }

    private static string Sha256(byte[] bytes)
    {
        // Lowercase hex is the form stored in manifests and compared as text, so casing must stay
        // fixed.
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    private static byte[] Compress(byte[] bytes)
    {
        using var output = new MemoryStream();
        // leaveOpen lets the gzip stream be disposed, writing its footer, before the buffer is
        // read.
        using (var gzip = new GZipStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            gzip.Write(bytes);
        }
        return output.ToArray();
    }

    /// <summary>
    /// With overwrite true the file is write-once: identical existing content returns early,
    /// different content throws, and the final move refuses to replace. With false the move
    /// replaces the existing file, as the partial manifest needs.
    /// </summary>
    private static async Task WriteCacheFileAsync(string path, byte[] bytes, bool overwrite, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (overwrite && File.Exists(path))
        {
            var existing = await File.ReadAllBytesAsync(path, cancellationToken);
            if (bytes.AsSpan().SequenceEqual(existing))
                return;
            throw new InvalidDataException("An immutable Alpaca SIP quote-cache file already exists with different content.");
        }

        // Data is written to a temporary file, flushed to disk, and then moved into place, so the
        // final path never holds a half-written file; leftover .tmp files are ignored during
        // migration.
        var temporary = path + ".tmp";
        await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
        {
            await output.WriteAsync(bytes, cancellationToken);
            await output.FlushAsync(cancellationToken);
            output.Flush(true);
        }
        File.Move(temporary, path, !overwrite);
    }
}
