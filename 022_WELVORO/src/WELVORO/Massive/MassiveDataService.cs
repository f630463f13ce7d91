/*
 * Works out which storage volume has the least free space left over after a filtered Massive
 * archive export is planned. It collects every directory and mounted archive file the export will
 * touch, groups them by the volume each one resolves to, and adds up the bytes each volume must
 * hold. The volume whose available bytes minus required bytes is smallest is returned.
 * `ReserveDiskSpace` is a simpler check that asks for the fixed reserve on a single path.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using WELVORO.Core.Concurrency;
using WELVORO.Core.Configuration;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private const int MaxRowsPerPage = 10_000;
    private const string TradeBulkPrefix = "rest-trade-bulk/";
    private const string TradesSchemaTag = "trades_v1";
    private const string ResultOrderTag = "RestScopeThenPageThenResultOrder";
    private const int MaxRowsPerRequest = 50_000;
    private static readonly TimeSpan SettlementLag;
    private static readonly TimeSpan DailySettlementTimeOfDay;
    private const string ProviderKey = "massive";
    private const string CompactArchiveKey = "massive-compact-archive";
    /// <summary>
    /// These lock tables are static, so every instance of the service in the process shares them.
    /// </summary>
    private static readonly KeyedAsyncLock DownloadLocks = new();
    private static readonly KeyedAsyncLock ArchiveLocks = new();
    private readonly MassiveApiConfiguration configuration;
    private readonly string archiveRoot;
    private readonly Func<string, StorageVolume> VolumeResolver;
    private readonly ILoggerFactory LoggerFactory;
    private readonly ILogger<MassiveDataService> logger;
    private readonly MassiveCorporateActionsStore CorporateActionsStore;
    private readonly MassiveDataWriter dataWriter;
    private readonly HttpMessageHandler? HttpHandler;
    private global::Archive.ApiClient? ProgressGate;
    private MassiveFlatFileClient? flatFileClient;
    private bool disposed;

    public const string WaitingForDownloadMessage = "Waiting for another Massive download to finish";
    public const string WaitingForOtherProcessDownloadMessage =
        "Waiting for another Massive download (another WELVORO process) to finish";

    private EventHandler<MassiveDownloadProgressEvent>? DownloadProgress;
    /// <summary>
    /// `AsyncLocal` gives each async flow its own value, so concurrent operations do not see each
    /// other's scope.
    /// </summary>
    private static readonly AsyncLocal<FileCache?> CurrentScope = new();
    /// <summary>
    /// 64424509440 bytes is 60 GiB. This reserve is counted once for every volume in
    /// `FindTightestVolume`, whether or not that volume holds archive or working data.
    /// </summary>
    public const long FilteredArchiveDiskReserve = 64424509440L;
    private const int MaxDownloadRetries = 8;
    private const int MaxParallelFiles = 16;
    public const string LegacyProvisionalTailsMarker = ".provisional-tails-v1";
    private static readonly string[] ReservedNames;
    private static readonly KeyedAsyncLock ManifestLocks = new();
    private static readonly JsonSerializerOptions jsonOptions;
    private const long DiskReserveBytes = 64424509440L;
    private static readonly TimeZoneInfo marketTimeZone;
    private const int ParallelFileLimit = 16;
    /// <summary>
    /// 8589934592 bytes is 8 GiB.
    /// </summary>
    private const long MaxCacheBytes = 8589934592L;
    private const string QuotesDescPrefix = "rest-quotes-desc/";
    private static readonly Lazy<DateTimeFormatInfo[]> DateFormats;
    internal const int MaxRetryAttempts = 5;
    private static readonly KeyedAsyncLock QuoteLocks = new();
    private static readonly KeyedAsyncLock CompactLocks = new();
    private static readonly ConcurrentDictionary<string, (DateTime, long, MassiveArchiveSecurityWindow[])> ArchiveWindowCache = new();
    /// <summary>
    /// 2147483648 bytes is 2 GiB.
    /// </summary>
    private const long LargeFileThresholdBytes = 2147483648L;
    private const int CopyBufferBytes = 4096;
    private static readonly HashSet<string> MountedNames;
    private static readonly TimeSpan LockTimeout;
    private static readonly TimeSpan StaleAfter;
    private static readonly TimeSpan WaitInterval;
    private static readonly ConcurrentDictionary<CacheKey, CacheValue> HandlerCache = new();
    /// <summary>
    /// Keying on the handler through a `ConditionalWeakTable` means a handler's cache entries do
    /// not keep that handler alive.
    /// </summary>
    private static readonly ConditionalWeakTable<HttpMessageHandler, ConcurrentDictionary<CacheKey, CacheValue>> HandlerCaches = new();
    private static readonly string[] columnNames;
    private static readonly TradeRecord EmptyScopeCache;
    private static readonly int columnIndex;
    private const string OriginalJsonSuffix = "_rest_original_json";
    private const int ReadBufferBytes = 4096;
    private const string ZeroRowsMarker = "selected-s3-zero-rows-rest-v1";

    /// <summary>
    /// This path is built under `archiveRoot` from four segments that come from resource strings.
    /// </summary>
    private string FilteredTransferDirectory => Path.Combine(
        archiveRoot,
        Resources.Messages.bG(),
        Resources.Messages.bg(),
        Resources.Messages.bH(),
        Resources.Messages.bh());

    private void ReserveDiskSpace(string path)
    {
        // Only the fixed reserve is requested here; the size of the data being written is not
        // added.
        EnsureFreeSpace(path, FilteredArchiveDiskReserve);
    }

    private DiskSpaceRequirement FindTightestVolume(
        MassiveArchiveCohort cohort,
        string targetDirectory,
        string[] datasetNames,
        DateTime fromUtc,
        DateTime toUtc,
        long requiredBytes,
        string workingDirectory,
        long workingBytes,
        Func<string, StorageVolume>? probe = null)
    {
        var resolver = probe ?? VolumeResolver;
        // Drive folder names are gathered only for ranges longer than one day on non-Windows
        // systems. In every other case null is passed to `EnumerateMountedFiles`.
        var mountedNames = (toUtc - fromUtc).TotalDays > 1d && !OperatingSystem.IsWindows()
            ? DriveInfo.GetDrives()
                .Select(DelegateCache.Instance.DriveFolderName)
                .ToHashSet(StringComparer.Ordinal)
            : null;
        // The working area is padded by 15 percent and rounded up. For example, 10 GiB of working
        // data needs 11.5 GiB.
        var workingReserve = workingDirectory == null
            ? 0L
            : (long)decimal.Ceiling(workingBytes * 1.15m);
        // `requiredBytes` is assumed to already include the reserve and the working bytes, so both
        // are taken out here. For example, 100 GiB minus 60 GiB minus 11.5 GiB leaves 28.5 GiB of
        // archive bytes. The result is clamped at zero.
        var archiveBytes = Math.Max(0L, requiredBytes - FilteredArchiveDiskReserve - workingReserve);
        // Path comparison ignores case only on Windows, so the same directory is not counted twice
        // there.
        var locations = new Dictionary<string, (bool, bool)>(
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        // The target directory is always added, so at least one volume group exists and the
        // null-forgiving return at the end cannot hit null.
        locations[targetDirectory] = default;
        foreach (var name in datasetNames)
        {
            locations[Path.Combine(targetDirectory, name)] = default;
            var isQuotes = name == Resources.Messages.bI();
            var root = isQuotes ? QuoteArchiveDirectory : CompactTradeArchive.Root(archiveRoot);
            foreach (var window in cohort.Windows)
            {
                // A window is used only if it overlaps the range. It is skipped when it starts
                // after `toUtc` or ends at or before `fromUtc`.
                if (window.FromUtc > toUtc || window.ToUtc <= fromUtc)
                    continue;
                if (isQuotes && window.QuoteAvailability != Resources.Messages.bi())
                    continue;
                var startUtc = window.FromUtc > fromUtc ? window.FromUtc : fromUtc;
                // The window end is exclusive, so one tick is taken off it. Without this, a window
                // ending exactly at midnight market time would pull in the next day's files.
                var endUtc = window.ToUtc <= toUtc ? window.ToUtc.AddTicks(-1L) : toUtc;
                var firstDay = TimeZoneInfo.ConvertTimeFromUtc(startUtc, marketTimeZone).Date;
                var lastDay = TimeZoneInfo.ConvertTimeFromUtc(endUtc, marketTimeZone).Date;
                // For quotes, one extra market day of files is included past the last day.
                if (isQuotes)
                    lastDay = lastDay.AddDays(1d);
                foreach (var file in EnumerateMountedFiles(root, window.Symbol, firstDay, lastDay, mountedNames))
                    locations[file] = (true, false);
            }
        }

        if (workingDirectory != null)
            locations[workingDirectory] = (locations.GetValueOrDefault(workingDirectory).Item1, true);

        DiskSpaceRequirement? tightest = null;
        var workingRequired = 0L;
        foreach (var group in locations
                     .Select(entry => (entry.Key, entry.Value, resolver(entry.Key)))
                     .GroupBy(DelegateCache.Instance.VolumeRoot))
        {
            var workingOnVolume = group.Any(DelegateCache.Instance.IsWorkingLocation);
            // `checked` makes an overflowing sum throw rather than wrap around to a small number.
            var required = checked(FilteredArchiveDiskReserve
                + (group.Any(DelegateCache.Instance.IsArchiveLocation) ? archiveBytes : 0L)
                + (workingOnVolume ? workingReserve : 0L));
            // This keeps the total needed on the volume that holds the working directory. It is
            // returned to the caller as `WorkingRequired`.
            if (workingOnVolume)
                workingRequired = required;
            // The location reporting the fewest available bytes stands for the whole volume. A
            // negative value is treated as an unreadable probe and raises an `IOException`.
            var location = group.MinBy(DelegateCache.Instance.AvailableBytes);
            var available = location.Item3.AvailableBytes;
            if (available < 0L)
                throw new IOException(Resources.Messages.bJ() + location.Item1 + Resources.Messages.ah());
            // The strict less-than means that when two volumes have equal slack, the one seen
            // first is kept.
            if (tightest is null || available - required < tightest.Available - tightest.Required)
                tightest = new DiskSpaceRequirement(location.Item1, required, available, 0L);
        }

        return tightest! with { WorkingRequired = workingRequired };
    }
}
