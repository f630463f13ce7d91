/*
 * Serves NBBO quotes for an equity symbol over a UTC window by splitting the window at UTC
 * midnights. For each day it resolves a pinned immutable archive manifest, checks coverage and
 * streams rows from the verified blocks that overlap the window. Days and decoded blocks are
 * memoized under one lock (`_gate`) with LRU eviction. Each day's `PinKey` outlives its evicted
 * day entry, so a later request reopens and re-attests the same generation. Each consumed window
 * leaves an audit record, and replaying the same window against a different manifest hash throws.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

/// <summary>
/// Immutable Massive NBBO source for execution-quality backtests.
/// </summary>
public sealed class MassiveHistoricalExecutionQuoteSource : IHistoricalExecutionQuoteSource
{
    /// <summary>
    /// Read by the constructor only when no explicit policy is passed; blank or unset values fall
    /// back to the core eligibility policy.
    /// </summary>
    public const string EligibilityPolicyEnvironmentVariable =
        "WELVORO_MASSIVE_QUOTE_ELIGIBILITY_POLICY";

    /// <summary>
    /// Upper bound on memoized day entries in `_cachedDays`; must be at least 1.
    /// </summary>
    internal const int DefaultMaxCachedDays = 1024;
    /// <summary>
    /// Budget for `_cachedBlockRows`, which counts only pooled blocks no symbol is currently
    /// reading.
    /// </summary>
    internal const long DefaultMaxPooledBlockRows = 1_000_000;

    /// <summary>
    /// Shared condition list returned for every quote that matches the eligibility policy, so
    /// regular rows allocate no per-row lists.
    /// </summary>
    private static readonly IReadOnlyList<string> RegularTrading = Array.AsReadOnly(new[] { "RegularTrading" });
    private static readonly IReadOnlyList<string> NoConditions = Array.AsReadOnly(Array.Empty<string>());
    /// <summary>
    /// A row's classification int is its index in this array, and
    /// `ClassificationNames[classification]` turns it back into the emitted text.
    /// </summary>
    private static readonly string[] ClassificationNames =
    {
        "NormalTwoSidedQuote", "OneSidedQuoteOrCrossedNbbo", "CrossedNbbo",
        "LockedNbbo", "WideNbbo", "ZeroOrNegativePrice", "MissingOneSide"
    };
    private readonly MassiveDataService _service;
    private readonly string _cacheDirectory;
    private readonly bool _download;
    private readonly string _eligibilityPolicy;
    private readonly int _maxCachedDays;
    private readonly long _maxPooledBlockRows;
    /// <summary>
    /// Rows of pooled blocks whose `CurrentFor` is zero; blocks being read by some symbol are
    /// subtracted while current and added back when released.
    /// </summary>
    private long _cachedBlockRows;
    private long _dayReopens;

    /// <summary>
    /// Identifies one audited manifest generation for a symbol and day; records compare by value,
    /// so equal pins match across reopen.
    /// </summary>
    private sealed record PinKey(
        string Symbol,
        DateTime Day,
        string Directory,
        string Generation,
        string ManifestSha256)
    {
        /// <summary>
        /// The manifest path checked for existence both on first resolve and on reopen.
        /// </summary>
        public string ImmutablePath => Path.Combine(Directory, Generation + ".manifest.json");
    }

    /// <summary>
    /// A resolved day's manifest with precomputed ordinals and merged coverage; rebuilt from the
    /// pin whenever the day is reopened.
    /// </summary>
    private sealed class CachedDay
    {
        public required PinKey Pin { get; init; }
        public required MassiveQuoteArchive.ArchiveManifest Manifest { get; init; }
        /// <summary>Absolute source ordinal of the first record in each block.</summary>
        public required long[] FirstOrdinals { get; init; }
        public required IReadOnlyList<(DateTime Start, DateTime End)> Coverage { get; init; }
        public required string SourceIdentity { get; init; }
    }

    /// <summary>
    /// Pool entry for one block path; the decode task is shared by every caller that finds the
    /// entry.
    /// </summary>
    private sealed class CachedBlock
    {
        public CachedBlock(Task<ColumnarBlock> task, int rows, LinkedListNode<string> node)
        {
            Task = task; Rows = rows; Node = node;
        }
        public Task<ColumnarBlock> Task { get; }
        public int Rows { get; }
        public LinkedListNode<string> Node { get; }
        /// <summary>
        /// Number of symbols whose latest requested block is this path; only entries at zero can be
        /// evicted or counted toward `_cachedBlockRows`.
        /// </summary>
        public int CurrentFor { get; set; }
    }

    /// <summary>Columnar Massive rows retained after provenance verification.</summary>
    private sealed class ColumnarBlock
    {
        public required long[] Ns { get; init; }
        public required decimal[] Bid { get; init; }
        public required decimal[] Ask { get; init; }
        public required long[] BidSize { get; init; }
        public required long[] AskSize { get; init; }
        /// <summary>
        /// Per-row index into `Kinds`, so identical condition/classification pairs are stored once
        /// per block.
        /// </summary>
        public required int[] Kind { get; init; }
        public required (IReadOnlyList<string> Conditions, string Class)[] Kinds { get; init; }
    }

    /// <summary>
    /// Dedup key for a row's kind; `Codes` is null for regular rows, so all regular rows with the
    /// same classification share one entry regardless of their codes.
    /// </summary>
    private readonly record struct BlockKindKey(
        int Classification,
        bool Regular,
        IReadOnlyList<int>? Codes);

    private sealed class CodeListComparer : IEqualityComparer<BlockKindKey>
    {
        public static readonly CodeListComparer Instance = new();

        /// <summary>
        /// Code lists compare element by element in order, so [1,2] and [2,1] are different kinds.
        /// </summary>
        public bool Equals(BlockKindKey x, BlockKindKey y) =>
            x.Classification == y.Classification && x.Regular == y.Regular &&
            (x.Codes is null ? y.Codes is null : y.Codes is not null && x.Codes.SequenceEqual(y.Codes));

        public int GetHashCode(BlockKindKey value)
        {
            var hash = new HashCode();
            hash.Add(value.Classification);
            hash.Add(value.Regular);
            // Adding -1 for a null list keeps null and empty lists from hashing alike, matching
            // `Equals`, which treats them as unequal.
            hash.Add(value.Codes?.Count ?? -1);
            if (value.Codes is not null) foreach (var code in value.Codes) hash.Add(code);
            return hash.ToHashCode();
        }
    }

    public MassiveHistoricalExecutionQuoteSource(MassiveDataService service, string? cacheDirectory = null, bool downloadMissingQuotes = true)
        : this(service, cacheDirectory, downloadMissingQuotes, null, DefaultMaxCachedDays, DefaultMaxPooledBlockRows)
    { }

    internal MassiveHistoricalExecutionQuoteSource(
        MassiveDataService service,
        string? cacheDirectory,
        bool downloadMissingQuotes,
        string? eligibilityPolicy,
        int maxCachedDays = DefaultMaxCachedDays,
        long maxPooledBlockRows = DefaultMaxPooledBlockRows)
    {
        // The cache directory defaults to an `execution-cache` folder under the archive directory
        // and is always stored as a full path.
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _cacheDirectory = Path.GetFullPath(string.IsNullOrWhiteSpace(cacheDirectory)
            ? Path.Combine(service.QuoteArchiveDirectory, "execution-cache")
            : cacheDirectory);
        _download = downloadMissingQuotes;
        // An explicit policy is validated as given; otherwise the environment variable is trimmed
        // and validated, or replaced by the core policy when blank.
        _eligibilityPolicy = eligibilityPolicy is null
            ? NormalizeEligibilityPolicy(Environment.GetEnvironmentVariable(EligibilityPolicyEnvironmentVariable))
            : MassiveQuoteArchive.ValidatePolicy(eligibilityPolicy);
        // Trailing separators are trimmed before comparing, so "a/b/" and "a/b" are treated as the
        // same directory; the comparison ignores case only on Windows.
        if (string.Equals(_cacheDirectory.TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(service.QuoteArchiveDirectory).TrimEnd(Path.DirectorySeparatorChar),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new ArgumentException("Execution cache directory must be distinct from the quote archive.", nameof(cacheDirectory));
        if (maxCachedDays < 1) throw new ArgumentOutOfRangeException(nameof(maxCachedDays));
        if (maxPooledBlockRows < 0) throw new ArgumentOutOfRangeException(nameof(maxPooledBlockRows));
        _maxCachedDays = maxCachedDays;
        _maxPooledBlockRows = maxPooledBlockRows;
    }

    /// <summary>
    /// Whitespace-only input counts as unset; any other value is trimmed before validation, so an
    /// invalid name throws from `ValidatePolicy`.
    /// </summary>
    internal static string NormalizeEligibilityPolicy(string? configured) =>
        string.IsNullOrWhiteSpace(configured)
            ? MassiveQuoteArchive.CoreEligibilityPolicy
            : MassiveQuoteArchive.ValidatePolicy(configured.Trim());

    /// <summary>
    /// Combines the block schema with the policy, so the same data read under different policies
    /// reports different identities.
    /// </summary>
    public string ProvenanceIdentity => $"{MassiveQuoteArchive.SipBlockSchema}|policy=" + _eligibilityPolicy;
    public string EligibilityPolicy => _eligibilityPolicy;
    /// <summary>Number of times each quote block file was decoded.</summary>
    internal IReadOnlyDictionary<string, int> BlockDecodeCounts => _blockDecodes;
    /// <summary>Immutable cache snapshots reopened from an earlier pin.</summary>
    internal long DayReopens => Interlocked.Read(ref _dayReopens);

    /// <summary>Rows currently retained in verified, LRU-managed block tasks.</summary>
    internal long CachedBlockRows
    {
        get
        {
            // Sums every pooled block, including current ones, so this can exceed
            // `_cachedBlockRows`, which excludes blocks in use.
            lock (_gate) return _cachedBlocks.Values.Sum(static block => (long)block.Rows);
        }
    }

    /// <summary>
    /// Returns a sorted snapshot array by start time, then ordinal symbol, so later loads do not
    /// change an array already returned.
    /// </summary>
    public IReadOnlyList<HistoricalQuoteWindowAudit> GetConsumedWindows() =>
        _windowAudits.Values
            .OrderBy(static window => window.StartUtc)
            .ThenBy(static window => window.Symbol, StringComparer.Ordinal)
            .ToArray();

    public async IAsyncEnumerable<WELVORO.Data.Loading.HistoricalExecutionQuote> LoadQuotesAsync(
        Symbol symbol, DateTime startUtc, DateTime endUtc,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Both bounds must be `DateTimeKind.Utc`; an unspecified or local kind throws even if the
        // clock value is correct.
        if (startUtc.Kind != DateTimeKind.Utc || endUtc.Kind != DateTimeKind.Utc)
            throw new ArgumentException("Quote window bounds must be UTC.");
        if (startUtc < DateTime.UnixEpoch)
            throw new ArgumentException("Quote window must not begin before the Unix epoch.");
        // An empty or inverted window, or a non-equity symbol, yields nothing instead of throwing.
        if (endUtc <= startUtc || symbol.AssetClass != AssetClass.Equity) yield break;

        long startNs = MassiveQuoteArchive.ToUnixNanoseconds(startUtc);
        long endNs = MassiveQuoteArchive.ToUnixNanoseconds(endUtc);
        // `startUtc.Date` keeps the UTC kind, so each iteration is one UTC calendar day; a window
        // from 14:30 on day D to 02:00 on D+1 becomes two windows: [14:30, midnight) and
        // [midnight, 02:00).
        for (DateTime day = startUtc.Date; day < endUtc; day = day.AddDays(1))
        {
            DateTime windowStart = startUtc > day ? startUtc : day;
            DateTime windowEnd = endUtc < day.AddDays(1) ? endUtc : day.AddDays(1);
            // Access windows are fetched once per ticker and the task is cached for the life of
            // this instance.
            var accessWindows = await _coverage.GetOrAdd(symbol.Ticker, QuoteAccessWindowsAsync).ConfigureAwait(false);
            // Only an overlap with the day's slice is required here; full coverage is checked
            // against the pinned manifest below.
            if (!accessWindows.Any(window => window.Item1 < windowEnd && window.Item2 > windowStart))
            {
                string? reason = await _service.GetDownloadLinkAsync(symbol.Ticker, windowStart, windowEnd, cancellationToken).ConfigureAwait(false);
                throw new InvalidDataException(reason ??
                    $"Massive quote coverage for {symbol.Ticker} is not available from {windowStart:O} to {windowEnd:O}.");
            }

            // Each day is pinned before any rows are read, so every row yielded for that day comes
            // from one manifest generation.
            var pin = await ResolvePinnedDayAsync(symbol.Ticker, day, windowStart, windowEnd, cancellationToken).ConfigureAwait(false);
            var gap = MassiveQuoteArchive.FindFirstCoverageGap(pin.Coverage, windowStart, windowEnd);
            if (gap.HasValue)
                throw new InvalidDataException(await DescribeCoverageGapAsync(pin, gap.Value, cancellationToken).ConfigureAwait(false));

            var blocks = pin.Manifest.Blocks;
            var pageHashes = new List<string>();
            long records = 0;
            // Blocks entirely outside [startNs, endNs) and empty blocks are skipped without
            // decoding and without adding their hashes to the audit.
            for (int blockIndex = 0; blockIndex < blocks.Count; blockIndex++)
            {
                var block = blocks[blockIndex];
                if (block.Records == 0) continue;
                if (block.FirstNs >= endNs) continue;
                if (block.LastNs < startNs) continue;
                pageHashes.Add(block.Sha256);
                var loaded = await GetVerifiedBlockAsync(pin, blockIndex, cancellationToken).ConfigureAwait(false);
                // Adding the block's first ordinal to the row index gives a day-wide row number
                // that stays stable across reopen of the same manifest.
                long sourceOrdinal = pin.FirstOrdinals[blockIndex];
                // Rows start at the first timestamp at or after `startNs` and stop at the first
                // one at or after `endNs`, so the window is half-open.
                for (int row = LowerBoundRow(loaded.Ns, startNs); row < loaded.Ns.Length && loaded.Ns[row] < endNs; row++)
                {
                    records++;
                    // `Kind[row]` indexes the block's deduplicated kind table.
                    var kind = loaded.Kinds[loaded.Kind[row]];
                    yield return new WELVORO.Data.Loading.HistoricalExecutionQuote
                    {
                        Symbol = symbol, SourceIdentity = pin.SourceIdentity,
                        SourceRecordOrdinal = sourceOrdinal + row,
                        SourceOrdinalBasis = "massive-quote-block-global-row-ordinal",
                        SourceTimestampNanoseconds = loaded.Ns[row],
                        Bid = loaded.Bid[row], Ask = loaded.Ask[row],
                        BidSize = loaded.BidSize[row], AskSize = loaded.AskSize[row],
                        Conditions = kind.Conditions, Classification = kind.Class
                    };
                }
            }

            // Window bounds in ticks make the key exact, so windows that differ by a tick are
            // audited separately.
            string auditKey = string.Concat(pin.Pin.Symbol, "|", windowStart.Ticks.ToString(), "|", windowEnd.Ticks.ToString());
            var audit = new HistoricalQuoteWindowAudit
            {
                Symbol = pin.Pin.Symbol, StartUtc = windowStart,
                EndUtc = windowEnd, CacheFile = pin.Pin.ImmutablePath,
                Sha256 = pin.Pin.ManifestSha256, Records = records,
                Provider = "Massive.com", Feed = "Nasdaq SIP immutable v2 quotes",
                SourcePolicy = "massive-immutable-v2-NBBO-eligibility=" + _eligibilityPolicy,
                RawPageSha256s = pageHashes
            };
            // The audit is recorded only after the day's rows are fully enumerated; a caller that
            // stops early leaves no audit for that day.
            if (_windowAudits.TryGetValue(auditKey, out var existing) && existing.Sha256 != pin.Pin.ManifestSha256)
                throw new InvalidDataException("Massive quote window was replayed against a different immutable manifest.");
            _windowAudits[auditKey] = audit;
        }
    }

    /// <summary>
    /// Ordinals are a running sum of block record counts: blocks with 100, 0 and 50 records get
    /// first ordinals 0, 100 and 100.
    /// </summary>
    private static CachedDay CreateCached(PinKey key, MassiveQuoteArchive.ArchiveManifest manifest)
    {
        long rows = 0;
        long[] first = new long[manifest.Blocks.Count];
        for (int i = 0; i < first.Length; i++) { first[i] = rows; rows += manifest.Blocks[i].Records; }
        return new CachedDay {
            Pin = key, Manifest = manifest, FirstOrdinals = first,
            Coverage = MassiveQuoteArchive.MergeCoverage(manifest),
            SourceIdentity = $"{MassiveQuoteArchive.SipBlockSchema}|manifest=" + key.ManifestSha256 };
    }

    /// <summary>
    /// Keyed by symbol and window ticks; written only after a day's rows have been enumerated.
    /// </summary>
    private readonly ConcurrentDictionary<string, HistoricalQuoteWindowAudit> _windowAudits = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, int> _blockDecodes = new(StringComparer.Ordinal);
    /// <summary>
    /// One cached access-window task per ticker, filled through `GetOrAdd`.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<IReadOnlyList<(DateTime Start, DateTime End)>>> _coverage = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    /// <summary>
    /// Holds each day's pin task even after its day is evicted from `_cachedDays`, so a reopen must
    /// match the same generation and hash.
    /// </summary>
    private readonly Dictionary<string, Task<PinKey>> _pinTasks = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (Task<CachedDay> Task, LinkedListNode<string> Node)> _cachedDays = new(StringComparer.Ordinal);
    /// <summary>Least recently requested immutable pins; oldest days compact first.</summary>
    private readonly LinkedList<string> _dayLru = new();
    /// <summary>One canonical loader per immutable archive path.</summary>
    private readonly Dictionary<string, CachedBlock> _cachedBlocks = new(StringComparer.Ordinal);
    private readonly LinkedList<string> _blockLru = new();
    /// <summary>Block path currently being read for each symbol.</summary>
    private readonly Dictionary<string, string> _latestPinsForSlot = new(StringComparer.Ordinal);

    /// <summary>
    /// Uses `CancellationToken.None` because the task is cached in `_coverage` and shared, so one
    /// caller's cancellation cannot fault the entry for others.
    /// </summary>
    private Task<IReadOnlyList<(DateTime Start, DateTime End)>> QuoteAccessWindowsAsync(string symbol) =>
        _service.GetAvailableWindowsAsync(symbol, CancellationToken.None);

    private async Task<CachedDay> ResolvePinnedDayAsync(string symbol, DateTime day,
        DateTime startUtc, DateTime endUtc, CancellationToken cancellationToken)
    {
        // The key uses the normalized, upper-cased symbol, while the raw symbol is passed on to
        // the download.
        var normalized = WELVORO.Core.LiveBroker.TradingVenueSymbolResolver.NormalizeMassiveSymbol(symbol, nameof(symbol)).ToUpperInvariant();
        var key = string.Concat(normalized, "|", day.Ticks.ToString());
        Task<PinKey>? pinTask = null;
        Task<CachedDay> dayTask;
        lock (_gate)
        {
            // A hit moves the day to the LRU tail; a miss either reopens from a known pin or
            // resolves a new one and registers its pin.
            if (_cachedDays.TryGetValue(key, out var cached))
            {
                _dayLru.Remove(cached.Node); _dayLru.AddLast(cached.Node);
                dayTask = cached.Task;
            }
            else
            {
                if (_pinTasks.TryGetValue(key, out var knownPin))
                    dayTask = ReopenPinnedDayAsync(knownPin, cancellationToken);
                else
                {
                    // Only a fresh resolve registers a pin task; its pin becomes known only once
                    // the day task succeeds.
                    dayTask = ResolvePinnedDayCoreAsync(symbol, day, startUtc, endUtc, cancellationToken);
                    pinTask = SelectPinAsync(dayTask);
                    _pinTasks.Add(key, pinTask);
                }
                _cachedDays[key] = (dayTask, _dayLru.AddLast(key));
                // The new key is added last, so eviction removes older days first and never the
                // one just added while others remain.
                while (_cachedDays.Count > _maxCachedDays && _dayLru.First is { } oldest)
                {
                    _dayLru.RemoveFirst();
                    _cachedDays.Remove(oldest.Value);
                }
            }
        }
        try
        {
            return await dayTask.ConfigureAwait(false);
        }
        catch
        {
            lock (_gate)
            {
                // On failure the pin task and day entry are removed only if they are still the
                // ones this call put there, so a concurrent retry's entries survive.
                if (pinTask is not null && _pinTasks.TryGetValue(key, out var registered) && ReferenceEquals(registered, pinTask))
                    _pinTasks.Remove(key);
                if (_cachedDays.TryGetValue(key, out var entry) && ReferenceEquals(entry.Task, dayTask))
                { _dayLru.Remove(entry.Node); _cachedDays.Remove(key); }
            }
            throw;
        }
    }

    /// <summary>
    /// Projects the day's pin so that `_pinTasks` keeps the pin after the day entry is evicted.
    /// </summary>
    private static async Task<PinKey> SelectPinAsync(Task<CachedDay> day) =>
        (await day.ConfigureAwait(false)).Pin;

    private async Task<CachedDay> ResolvePinnedDayCoreAsync(
        string symbol, DateTime day, DateTime startUtc, DateTime endUtc,
        CancellationToken cancellationToken)
    {
        // The download receives the window bounds and the download flag; the resulting manifest
        // names the generation that is pinned.
        var manifest = await _service.DownloadQuoteArchive(symbol, day, _cacheDirectory, startUtc, endUtc,
            _download, cancellationToken).ConfigureAwait(false);
        string directory = MassiveQuoteArchive.BuildArchivePath(_cacheDirectory, manifest.Symbol, day);
        var pin = new PinKey(manifest.Symbol, day, directory, manifest.Generation, manifest.ContentSha256);
        // The pin is accepted only if its manifest file exists at the immutable path under the
        // cache directory.
        if (!File.Exists(pin.ImmutablePath)) throw new InvalidDataException(
            $"Audited immutable Massive quote manifest '{pin.Generation}' is missing.");
        return CreateCached(pin, manifest);
    }

    private async Task<CachedDay> ReopenPinnedDayAsync(Task<PinKey> pinTask, CancellationToken cancellationToken)
    {
        // Awaits the original pin; a faulted pin task makes the reopen fail too.
        var pin = await pinTask.ConfigureAwait(false);
        if (!File.Exists(pin.ImmutablePath)) throw new InvalidDataException(
            $"Audited immutable Massive quote manifest for {pin.Symbol} {pin.Day:yyyy-MM-dd} generation '{pin.Generation}' is missing at {pin.ImmutablePath}.");
        // Reloads the manifest from the pinned path with verification enabled before comparing it
        // to the pin.
        var verified = await MassiveQuoteArchive.LoadManifestAsync(pin.ImmutablePath, pin.Symbol,
            pin.Day, true, cancellationToken).ConfigureAwait(false);
        // Re-attest after a potentially long read: replacement of the immutable
        // cache must not be accepted against an old pin.
        if (verified.ContentSha256 != pin.ManifestSha256 ||
            verified.Generation != pin.Generation)
            throw new InvalidDataException(
                $"Immutable Massive quote cache for {pin.Symbol} {pin.Day:yyyy-MM-dd} generation '{pin.Generation}' changed before load.");
        // Counted only after the reloaded manifest matches the pin.
        Interlocked.Increment(ref _dayReopens);
        return CreateCached(pin, verified);
    }

    private async Task<string> DescribeCoverageGapAsync(
        CachedDay day, (DateTime Start, DateTime End) gap, CancellationToken cancellationToken)
    {
        // The service's explanation is preferred; otherwise the message depends on whether
        // downloads are enabled.
        string? reason = await _service.GetDownloadLinkAsync(day.Pin.Symbol, gap.Start, gap.End, cancellationToken).ConfigureAwait(false);
        return $"Massive quote coverage for {day.Pin.Symbol} on {day.Pin.Day:yyyy-MM-dd} has a gap from {gap.Start:O} to {gap.End:O} in manifest generation {day.Pin.Generation}; covered intervals: {MassiveQuoteArchive.FormatCoverage(day.Coverage)}. "
            + (reason ?? (_download ? "The provider returned no quotes for this interval." : "Quote downloads are disabled."));
    }

    /// <summary>
    /// Returns the decoded block for one manifest entry through the shared pool and updates the
    /// calling symbol's current-block slot. Example with a budget of 1,000,000: if symbol X moves
    /// from block A (600,000 rows) to block B, A is added back to the count and B is subtracted. If
    /// non-current blocks A and C (700,000) then total 1,300,000, the oldest non-current block is
    /// evicted and 700,000 remain.
    /// </summary>
    private async Task<ColumnarBlock> GetVerifiedBlockAsync(
        CachedDay day, int blockIndex, CancellationToken cancellationToken)
    {
        var block = day.Manifest.Blocks[blockIndex];
        string path = Path.Combine(day.Pin.Directory, block.Path);
        string symbol = day.Pin.Symbol;
        Task<ColumnarBlock> shared;
        lock (_gate)
        {
            if (_cachedBlocks.TryGetValue(path, out var pooled))
            {
                _blockLru.Remove(pooled.Node);
                _blockLru.AddLast(pooled.Node);
            }
            else
            {
                // The decode runs with the token of the caller that created the entry; every later
                // caller awaits that same task.
                pooled = new CachedBlock(LoadCachedBlockAsync(day.Pin.Directory, block, symbol, cancellationToken),
                    block.Records, new LinkedListNode<string>(path));
                _blockLru.AddLast(pooled.Node);
                _cachedBlocks.Add(path, pooled);
                _cachedBlockRows += pooled.Rows;
            }
            _latestPinsForSlot.TryGetValue(symbol, out var previous);
            // Slot accounting changes only when the symbol switches to another block; re-reading
            // the same path leaves counts unchanged.
            if (previous is null || previous != path)
            {
                if (previous is not null && _cachedBlocks.TryGetValue(previous, out var prior) && --prior.CurrentFor == 0)
                    _cachedBlockRows += prior.Rows;
                if (pooled.CurrentFor++ == 0) _cachedBlockRows -= pooled.Rows;
                _latestPinsForSlot[symbol] = path;
            }
            // Walks from the least recently used block and removes only blocks with `CurrentFor`
            // zero, stopping once the count is within budget.
            for (var node = _blockLru.First; _cachedBlockRows > _maxPooledBlockRows && node is not null;)
            {
                var next = node.Next;
                if (_cachedBlocks.TryGetValue(node.Value, out var candidate) && candidate.CurrentFor == 0)
                {
                    _blockLru.Remove(node);
                    _cachedBlocks.Remove(node.Value);
                    _cachedBlockRows -= candidate.Rows;
                }
                node = next;
            }
            shared = pooled.Task;
        }
        try
        {
            return await shared.ConfigureAwait(false);
        }
        catch
        {
            lock (_gate)
            {
                // Failure cleanup runs only if the entry still holds this task; rows are
                // subtracted only if they were still counted, and slots pointing at the path are
                // cleared.
                if (_cachedBlocks.TryGetValue(path, out var failed) && ReferenceEquals(failed.Task, shared))
                {
                    _blockLru.Remove(failed.Node);
                    _cachedBlocks.Remove(path);
                    if (failed.CurrentFor == 0) _cachedBlockRows -= failed.Rows;
                    foreach (var slot in _latestPinsForSlot.Where(pair => pair.Value == path).Select(static pair => pair.Key).ToArray())
                        _latestPinsForSlot.Remove(slot);
                }
            }
            throw;
        }
    }

    private async Task<ColumnarBlock> LoadCachedBlockAsync(string directory, MassiveQuoteArchive.ArchiveBlock block,
        string symbol, CancellationToken cancellationToken)
    {
        // The decode counter is incremented only after `ReadTicksAsync` returns, so failed reads
        // are not counted.
        var loaded = await MassiveQuoteArchive.ReadTicksAsync(directory, block, symbol, cancellationToken).ConfigureAwait(false);
        _blockDecodes.AddOrUpdate(Path.Combine(directory, block.Path), 1, static (_, count) => count + 1);
        var ns = new long[loaded.Count]; var bid = new decimal[loaded.Count];
        var ask = new decimal[loaded.Count]; var bidSize = new long[loaded.Count];
        var askSize = new long[loaded.Count]; var kind = new int[loaded.Count];
        var kinds = new List<(IReadOnlyList<string> Conditions, string Class)>();
        var index = new Dictionary<BlockKindKey, int>(CodeListComparer.Instance);
        for (int row = 0; row < loaded.Count; row++)
        {
            var tick = loaded[row];
            // Every tick is expected to carry a SIP timestamp; reading `.Value` on a missing one
            // throws `InvalidOperationException`.
            ns[row] = tick.SipTimestampNanoseconds!.Value; bid[row] = tick.BidPrice; ask[row] = tick.AskPrice;
            bidSize[row] = tick.BidSize; askSize[row] = tick.AskSize;
            int classification = Array.IndexOf(ClassificationNames, MassiveQuoteArchive.GetQuoteIssue(tick, _eligibilityPolicy)); bool regular = MassiveQuoteArchive.MatchesConditions(tick.Conditions, _eligibilityPolicy);
            var key = new BlockKindKey(classification, regular, regular ? null : tick.Conditions);
            // Example: two regular normal quotes followed by a crossed quote with codes [1,2] give
            // `Kinds` = [(RegularTrading, NormalTwoSidedQuote), (["Code_1","Code_2"],
            // CrossedNbbo)] and `Kind` = [0,0,1].
            if (!index.TryGetValue(key, out int i)) { i = kinds.Count; index.Add(key, i); kinds.Add((regular ? RegularTrading : tick.Conditions is null ? NoConditions : Array.AsReadOnly(tick.Conditions.Select(static code => "Code_" + code.ToString()).ToArray()), ClassificationNames[classification])); }
            kind[row] = i;
        }
        return new ColumnarBlock { Ns = ns, Bid = bid, Ask = ask, BidSize = bidSize,
            AskSize = askSize, Kind = kind, Kinds = kinds.ToArray() };
    }

    /// <summary>
    /// Binary search for the first index whose value is at least `target`, which relies on `values`
    /// being ascending. For [10,20,20,30], target 20 gives 1 and target 35 gives 4 (the length,
    /// meaning no row qualifies).
    /// </summary>
    private static int LowerBoundRow(long[] values, long target)
    {
        int low = 0, high = values.Length;
        while (low < high)
        {
            int mid = low + (high - low) / 2;
            if (values[mid] >= target) high = mid;
            else low = mid + 1;
        }
        return low;
    }
}
