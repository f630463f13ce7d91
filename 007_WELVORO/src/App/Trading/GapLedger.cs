/*
 * Keeps, per bar export and resolution, a JSON ledger of short internal timestamp gaps that the
 * broker confirmed, so that such gaps can be treated as real for a limited time. Open builds the
 * ledger path from the export path and loads the stored entries; Record and ReconcileAsync add
 * confirmations in memory, and SaveAsync writes them back under a lock file. Each gap is keyed by
 * its UTC bounds and maps to its latest confirmation time. IsLive and PaddedEnd decide how long a
 * confirmation stays accepted, and LoadGaps also checks that the range still exists unchanged in
 * the binary export.
 */
using System.Text.Json;
using WELVORO.CTrader.Services;
using WELVORO.Core.IO;
using WELVORO.Data.Loading;
using Localization;
using Microsoft.Extensions.Logging;

namespace App.Trading;

/// <summary>
/// Persists broker-confirmed internal gaps for one Price Action Truth file/resolution.
/// A stored range stays accepted only for a limited time after its confirmation.
/// </summary>
internal sealed class GapLedger
{
    internal const string ProviderGapTag = "provider-confirmed-gaps";
    internal static readonly TimeSpan MaxGapDuration = TimeSpan.FromHours(96);
    internal static readonly TimeSpan RecentWindow = TimeSpan.FromHours(24);
    internal static readonly TimeSpan ShortPadding = TimeSpan.FromHours(1);
    internal static readonly TimeSpan LongPadding = TimeSpan.FromDays(30);
    private static readonly TimeSpan VerifyTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan RecheckEpsilon = TimeSpan.FromMilliseconds(20);
    private const int Version = 1;
    private static readonly JsonSerializerOptions s_json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };
    private readonly string _symbol;
    private readonly string _binaryPath;
    private readonly DownloadResolution _resolution;
    /// <summary>
    /// Key is the gap's UTC bounds and value is the latest UTC confirmation time; every stored key
    /// has passed IsShortGap.
    /// </summary>
    private readonly Dictionary<(DateTime PreviousUtc, DateTime NextUtc), DateTime> _gaps = new();

    private GapLedger(string binaryPath, string filePath, string symbol, DownloadResolution resolution)
    {
        _binaryPath = binaryPath;
        FilePath = filePath;
        _symbol = symbol;
        _resolution = resolution;
    }

    public string FilePath { get; }
    public int Count => _gaps.Count;

    /// <summary>Provider-confirmed gap ranges that are still accepted, ordered by their start.</summary>
    public IReadOnlyList<(DateTime PreviousUtc, DateTime NextUtc)> Gaps =>
        _gaps.Where(pair => IsLive(pair.Key.NextUtc, pair.Value, DateTime.UtcNow)).Select(pair => pair.Key).OrderBy(gap => gap.PreviousUtc).ToList();

    /// <summary>Accepted gap ranges that are still present unchanged in the binary export.</summary>
    public IReadOnlyList<(DateTime PreviousUtc, DateTime NextUtc)> LoadGaps()
    {
        // Without the export nothing can be checked against it, so no gap is reported even if the
        // ledger holds entries.
        if (!File.Exists(_binaryPath)) return Array.Empty<(DateTime PreviousUtc, DateTime NextUtc)>();
        return Gaps.Where(IsStillPresent).ToList();
    }

    /// <summary>
    /// A gap that ended within 24 hours before its confirmation may still fill in, so it is trusted
    /// for one hour; older gaps are trusted for 30 days. Example: confirmed at day 10 12:00 with
    /// next at day 10 00:00 gives day 10 13:00; with next at day 8 00:00 it gives day 40 12:00.
    /// </summary>
    internal static DateTime PaddedEnd(DateTime nextUtc, DateTime confirmationUtc) =>
        confirmationUtc + (nextUtc > confirmationUtc - RecentWindow ? ShortPadding : LongPadding);

    /// <summary>
    /// The key must be stored; an unknown range throws KeyNotFoundException from the dictionary
    /// indexer.
    /// </summary>
    public DateTime GetPaddedEnd(DateTime previousUtc, DateTime nextUtc) =>
        PaddedEnd(nextUtc, _gaps[(previousUtc, nextUtc)]);

    /// <summary>
    /// The window is half-open: live from the confirmation instant up to, but not including, the
    /// padded end.
    /// </summary>
    private static bool IsLive(DateTime nextUtc, DateTime confirmationUtc, DateTime requestedUtc) =>
        confirmationUtc <= requestedUtc && requestedUtc < PaddedEnd(nextUtc, confirmationUtc);

    public static string BuildCachePath(string binaryPath, DownloadResolution resolution)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(binaryPath);
        // Example: /data/bars/EURUSD.bin resolves to
        // /data/gap_cache/eurusd.gaps.<resolution>.json, two directory levels above the file.
        string completed = Path.GetFullPath(binaryPath);
        string root = Path.GetDirectoryName(Path.GetDirectoryName(completed)
            ?? throw new InvalidOperationException(StringTable.StringEntry127() + completed + StringTable.StringEntry128()))
            ?? throw new InvalidOperationException(StringTable.StringEntry127() + completed + StringTable.StringEntry129());
        string name = Path.GetFileNameWithoutExtension(completed).ToLowerInvariant();
        return Path.Combine(root, "gap_cache", name + ".gaps." + resolution.ToString().ToLowerInvariant() + ".json");
    }

    public static GapLedger Open(string binaryPath, string symbol, DownloadResolution resolution, ILogger? logger = null)
    {
        // The path is derived before loading, so a ledger opened on a missing file starts empty.
        GapLedger cache = new(binaryPath, BuildCachePath(binaryPath, resolution), symbol, resolution);
        cache.Load(logger);
        return cache;
    }

    public static async Task<int> ReconcileAsync(
        string binaryPath,
        string symbol,
        DownloadResolution resolution,
        IEnumerable<BinaryBarReader.TimestampGap> gaps,
        DateTime confirmedAtUtc,
        ILogger? logger = null,
        CancellationToken cancellationToken = default)
    {
        GapLedger cache = Open(binaryPath, symbol, resolution, logger);
        int added = 0;
        foreach (BinaryBarReader.TimestampGap gap in gaps)
        {
            // Record returns true only for a new range or a strictly newer confirmation, so added
            // counts those, not every gap passed in.
            if (cache.Record(gap, confirmedAtUtc))
                ++added;
        }
        // Nothing is written when nothing changed, which also avoids taking the lock file.
        if (added > 0)
            await cache.SaveAsync(cancellationToken).ConfigureAwait(false);
        return added;
    }

    private void Load(ILogger? logger)
    {
        if (!File.Exists(FilePath)) return;
        try
        {
            GapFile? record = JsonSerializer.Deserialize<GapFile>(File.ReadAllBytes(FilePath), s_json);
            // Symbol and resolution are compared case-insensitively; a mismatch discards the whole
            // file rather than single entries.
            if (record is null ||
                !string.Equals(record.Resolution, _resolution.ToString(), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(record.Symbol, _symbol, StringComparison.OrdinalIgnoreCase))
            {
                logger?.LogWarning(
                    "Ignoring broker-gap cache {FilePath} for symbol={Symbol}, resolution={Resolution}; storage identity does not match.",
                    FilePath,
                    _symbol,
                    _resolution);
                return;
            }
            foreach (GapEntry entry in record.Gaps ?? new List<GapEntry>())
            {
                // Stored entries carry no kind, so each one is rebuilt as an internal gap so that
                // IsShortGap can accept it.
                BinaryBarReader.TimestampGap gap = new(
                    ToUtcInstant(entry.PreviousUtc), ToUtcInstant(entry.NextUtc), BinaryBarReader.TimestampGapKind.Internal);
                // Going through Record merges with what is already in memory, keeping whichever
                // confirmation is newer for each range.
                if (IsShortGap(gap))
                    Record(gap, ToUtcInstant(entry.ConfirmedAtUtc));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Entries recorded before the failed read stay in memory; only the file content is
            // skipped.
            logger?.LogWarning(ex, "Broker-gap cache {FilePath} could not be read; continuing with a clean cache.", FilePath);
        }
    }

    /// <summary>An internal gap with a positive length of at most <see cref="MaxGapDuration"/>.</summary>
    public static bool IsShortGap(BinaryBarReader.TimestampGap gap) =>
        gap.Kind == BinaryBarReader.TimestampGapKind.Internal && gap.NextUtc > gap.PreviousUtc &&
        gap.Duration <= MaxGapDuration;

    /// <summary>
    /// Both gaps describe the same short range, the requested range covers it, and the gap ended
    /// at least <see cref="RecentWindow"/> before the request time.
    /// </summary>
    public static bool CanBridge(
        BinaryBarReader.TimestampGap gap,
        BinaryBarReader.TimestampGap confirmed,
        DateTime rangeStartUtc,
        DateTime rangeEndUtc,
        DateTime requestUtc)
    {
        // Example: a gap from Monday 22:00 to Tuesday 01:00 inside the range, requested Wednesday
        // 02:00, passes because 01:00 Tuesday is no later than Wednesday 02:00 minus 24 hours.
        if (!IsShortGap(gap)) return false;
        DateTime previous = ToUtcInstant(gap.PreviousUtc), next = ToUtcInstant(gap.NextUtc);
        return ToUtcInstant(confirmed.PreviousUtc) == previous && IsShortGap(confirmed) &&
            ToUtcInstant(confirmed.NextUtc) == next &&
            ToUtcInstant(rangeStartUtc) <= previous && ToUtcInstant(rangeEndUtc) >= next &&
            next <= ToUtcInstant(requestUtc) - RecentWindow;
    }

    /// <summary>Whether a stored confirmation for this gap is still accepted at the request time.</summary>
    public bool NeedsRefresh(BinaryBarReader.TimestampGap gap, DateTime? requestUtc = null)
    {
        // Gaps that are not short are never stored, so they report false without a lookup.
        if (!IsShortGap(gap)) return false;
        if (!_gaps.TryGetValue((ToUtcInstant(gap.PreviousUtc), ToUtcInstant(gap.NextUtc)), out var confirmationUtc)) return false;
        // Returns true only while the stored confirmation lies inside its IsLive window at the
        // given time, which defaults to now.
        return IsLive(ToUtcInstant(gap.NextUtc), confirmationUtc, requestUtc ?? DateTime.UtcNow);
    }

    /// <summary>Stores one provider-confirmed gap unless a newer or equal confirmation is already kept.</summary>
    public bool Record(BinaryBarReader.TimestampGap gap, DateTime confirmedAtUtc)
    {
        // Ranges that are not short are rejected here, which keeps every stored key within
        // MaxGapDuration.
        if (!IsShortGap(gap)) return false;
        var key = (ToUtcInstant(gap.PreviousUtc), ToUtcInstant(gap.NextUtc));
        DateTime confirmation = ToUtcInstant(confirmedAtUtc);
        // An equal or older confirmation leaves the entry unchanged and reports false.
        if (_gaps.TryGetValue(key, out var stored) && stored >= confirmation) return false;
        _gaps[key] = confirmation;
        return true;
    }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        // The cache directory may not exist yet for a new export.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        using FileStream exportLock = await AcquireExportLockAsync(FilePath, cancellationToken).ConfigureAwait(false);
        // Reloading under the lock merges entries another writer saved since Open, so those
        // entries are not lost when the file is overwritten.
        Load(null);
        GapFile record = new()
        {
            Version = Version,
            Symbol = _symbol,
            Resolution = _resolution.ToString(),
            Gaps = _gaps.OrderBy(pair => pair.Key.PreviousUtc).Select(pair => new GapEntry
            {
                PreviousUtc = pair.Key.PreviousUtc,
                NextUtc = pair.Key.NextUtc,
                ConfirmedAtUtc = pair.Value,
            }).ToList(),
        };
        // The file is fully replaced with all in-memory entries, ordered by start, and the lock is
        // released when the stream is disposed after this write.
        await DurableAtomicFile.WriteAllBytesAsync(
            FilePath,
            JsonSerializer.SerializeToUtf8Bytes(record, s_json),
            cancellationToken).ConfigureAwait(false);
    }

    private static async Task<FileStream> AcquireExportLockAsync(string target, CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes the open fail with IOException while another holder has the
                // lock file open, which gives exclusive access across processes.
                return new FileStream(target + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.Asynchronous);
            }
            catch (IOException)
            {
                // Retries every 50 ms with no limit, so only cancellation ends the wait; the lock
                // file itself is left in place.
                await Task.Delay(TimeSpan.FromMilliseconds(50), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Local values are converted, while Unspecified values are taken as UTC without any shift.
    /// </summary>
    private static DateTime ToUtcInstant(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    /// <summary>
    /// Asks the reader for a gap longer than one tick between the stored bounds and accepts it only
    /// if it is internal and has exactly the same bounds.
    /// </summary>
    private bool IsStillPresent((DateTime PreviousUtc, DateTime NextUtc) gap) =>
        BinaryBarReader.FindTimestampGapLongerThan(_binaryPath, gap.PreviousUtc, gap.NextUtc, TimeSpan.FromTicks(1), null) is { } live &&
        live.Kind == BinaryBarReader.TimestampGapKind.Internal &&
        live.PreviousUtc == gap.PreviousUtc && live.NextUtc == gap.NextUtc;

    /// <summary>
    /// Serialized shape of the ledger file, with camelCase property names from s_json.
    /// </summary>
    private sealed class GapFile
    {
        public int Version { get; set; }
        public string Symbol { get; set; } = string.Empty;
        public string Resolution { get; set; } = string.Empty;
        public List<GapEntry>? Gaps { get; set; }
    }

    private sealed class GapEntry
    {
        public DateTime PreviousUtc { get; set; }
        public DateTime NextUtc { get; set; }
        public DateTime ConfirmedAtUtc { get; set; }
    }
}
