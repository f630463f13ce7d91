/*
 * Keeps chart-indicator results as one SQLite file per entry under a cache root, with metadata
 * held in an in-memory entry map that is trimmed by least recent access once the entry count or
 * total byte size exceeds its limit. GetOrLoadIndicators answers cheaply when it can: an empty
 * result for no bars, an unavailable result when the request pins no plugin payloads, and a
 * declarations-only result when the algorithm needs no runtime computation; otherwise
 * BuildFallbackAsync runs on the thread pool. WriteEntry stores every series as compressed JSON
 * chunks in one transaction. PruneStaleDirectories clears leftover cache directories, and
 * LoadAllBarsAsync pages through a bar history while checking that each page matches.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using Analytics.Series;
using App.Conversion;
using Microsoft.Data.Sqlite;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

/// <summary>
/// Bounded on-disk cache of chart-indicator results, evicted by entry
/// count and total size.
/// </summary>
public sealed partial class PersistedChartIndicatorCache : IAsyncDisposable
{
    /// <summary>
    /// Points per stored chunk row. For example, 5,000 points are written as chunks of 2,048, 2,048
    /// and 904 with chunk indexes 0, 1 and 2.
    /// </summary>
    private const int ChartPointsPerChunk = 2_048;

    private long _prepared;

    private long _disposed;

    /// <summary>
    /// Directory that holds the entry files; WriteEntry creates it on demand.
    /// </summary>
    private readonly string _root;

    /// <summary>
    /// Both this limit and the entry-count limit below must hold after EvictExcess runs.
    /// </summary>
    private readonly long _maxBytes;

    private readonly int _maxEntries;

    private readonly TimeSpan _maxAge;

    /// <summary>
    /// Supplies the CreatedAt time stamped by WriteEntry.
    /// </summary>
    private readonly TimeProvider _clock;

    private readonly Task _ownerLoop;

    private FileStream? _ownerLease;

    private const string OwnerLeaseName = "owner.lease";

    private const string OwnershipBody = "WELVORO persisted indicator cache v1";

    /// <summary>
    /// Cancellation is checked before every shortcut, so a cancelled caller gets an exception
    /// rather than a result. BuildFallbackAsync is queued with CancellationToken.None so that it is
    /// always scheduled. The caller's token still reaches the build, and WaitAsync ends the
    /// caller's wait as soon as that token is cancelled, even while the build is still running.
    /// </summary>
    internal Task<ChartIndicatorLoadResult> GetOrLoadIndicators(
        BacktestRequest request,
        string identity,
        PriceChartSettings settings,
        bool includeCompletedBar,
        bool continuous,
        int totalCount,
        IReadOnlyList<BarDto> firstPage,
        Func<bool, int, int, Task<BarPage>> loadPage,
        AlgorithmFactory factory,
        PluginAlgorithmLoader pluginLoader,
        IChartSessionCalendar calendar,
        CancellationToken cancellationToken = default,
        string? calendarRevision = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (firstPage.Count == 0)
        {
            return Task.FromResult(new ChartIndicatorLoadResult(
                ChartIndicatorDeclarations.Empty, ChartIndicatorBuildResult.Empty));
        }

        Dictionary<string, string>? requiredPayloads = request.RequiredPluginRuntimePayloadHashes;
        // A null or empty pin set yields an unavailable result instead of an attempt to build
        // anything.
        if (requiredPayloads is null || requiredPayloads.Count <= 0)
        {
            return Task.FromResult(CreateUnavailable(identity, Resources.ProviderCatalog.UnavailableReason()));
        }

        // A non-null result here avoids the thread-pool hop and the full series computation.
        if (TryBuildSync(request, factory) is { } prepared)
        {
            return Task.FromResult(prepared);
        }

        return Task.Run(
                () => BuildFallbackAsync(
                    request, identity, settings, includeCompletedBar, continuous, totalCount,
                    firstPage.Count, loadPage, factory, pluginLoader, calendar, cancellationToken,
                    calendarRevision),
                CancellationToken.None)
            .WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Declarations of the algorithm under the request's pinned plugin
    /// payloads, with no series. Null when the loaded payloads do not
    /// match the request, no algorithm was created, or a declared
    /// indicator needs the full computation.
    /// </summary>
    private static ChartIndicatorLoadResult? TryBuildSync(
        BacktestRequest request,
        AlgorithmFactory factory)
    {
        try
        {
            using IDisposable pin = factory.PinPluginPayloads(request.RequiredPluginRuntimePayloadHashes);
            // The pin is disposed when the try block ends, so the pinned payloads apply only while
            // the algorithm is created. Only counts are compared: with 3 required and 2 loaded, or
            // with no current set at all (null never equals an int), the method returns null.
            int? loadedPayloads = AlgorithmFactory.CurrentPluginPayloads?.Count;
            int requiredPayloads = request.RequiredPluginRuntimePayloadHashes.Count;
            if (loadedPayloads != requiredPayloads)
            {
                return null;
            }

            AlgorithmBase? algorithm = factory.Create(request.Algorithm, request.Parameters, request.Folder);
            if (algorithm is null)
            {
                return null;
            }

            // The declarations are materialized once because they are enumerated both by Any and
            // by Select.
            var declared = algorithm.ChartIndicators.ToList();
            // A single indicator that needs runtime computation sends the whole request to the
            // fallback build.
            if (declared.Any(RequiresRuntimeComputation))
            {
                return null;
            }

            var current = new ChartIndicatorDeclarations(
                declared,
                declared.Select(AlgorithmMetadata.ToIndicatorInfo).ToList());
            return new ChartIndicatorLoadResult(current, ChartIndicatorBuildResult.Empty);
        }
        catch (Exception ex) when (ChartIndicatorSeriesBuilder.IsRecoverableMarketLoadFailure(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Writes every series of <paramref name="indicators"/> into a new
    /// database file under the cache root, in chunks of
    /// <see cref="ChartPointsPerChunk"/> points. The file is deleted
    /// again if anything fails.
    /// </summary>
    private CacheEntry WriteEntry(
        ChartIndicatorDeclarations declarations,
        ChartIndicatorBuildResult indicators,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_root);
        // A fresh GUID name keeps concurrent writers from ever sharing a file.
        string path = Path.Combine(
            _root,
            Guid.NewGuid().ToString(Resources.ProviderCatalog.GuidFormat()) + Resources.ProviderCatalog.CacheFileExtension());
        try
        {
            using (SqliteConnection connection = OpenConnection(path, false))
            using (SqliteTransaction transaction = connection.BeginTransaction())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Every insert runs in one transaction, so a failure commits nothing and the file
                // is deleted by the catch below.
                command.Transaction = transaction;
                command.CommandText = Resources.ProviderCatalog.CreateSchemaSql();
                command.ExecuteNonQuery();

                command.CommandText = Resources.ProviderCatalog.InsertChunkSql();
                // The parameters are created once and rebound for each chunk row.
                SqliteParameter seriesParameter = command.Parameters.Add(Resources.ProviderCatalog.SeriesIndexParameter(), SqliteType.Integer);
                SqliteParameter valueKeyParameter = command.Parameters.Add(Resources.ProviderCatalog.ValueKeyParameter(), SqliteType.Text);
                SqliteParameter chunkParameter = command.Parameters.Add(Resources.ProviderCatalog.ChunkIndexParameter(), SqliteType.Integer);
                SqliteParameter firstBarParameter = command.Parameters.Add(Resources.ProviderCatalog.FirstBarParameter(), SqliteType.Integer);
                SqliteParameter lastBarParameter = command.Parameters.Add(Resources.ProviderCatalog.LastBarParameter(), SqliteType.Integer);
                SqliteParameter payloadParameter = command.Parameters.Add(Resources.ProviderCatalog.PayloadParameter(), SqliteType.Blob);

                for (int seriesIndex = 0; seriesIndex < indicators.Series.Count; seriesIndex++)
                {
                    ChartIndicatorSeriesDto series = indicators.Series[seriesIndex];
                    // The main Points are written first, under an empty value key, followed by
                    // each extra value key (Timestamps).
                    foreach ((string valueKey, List<ChartIndicatorPointDto> points) in series.Timestamps.Prepend(
                        new KeyValuePair<string, List<ChartIndicatorPointDto>>(string.Empty, series.Points)))
                    {
                        // The chunk index restarts for each value key, so a row is identified by
                        // its series index, value key and chunk index together.
                        int chunkIndex = 0;
                        foreach (ChartIndicatorPointDto[] chunk in points.Chunk(ChartPointsPerChunk))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // One bad point rejects the whole entry. The thrown exception reaches
                            // the catch, which deletes the partial file.
                            if (chunk.Any(IsUnpersistablePoint))
                            {
                                throw new InvalidDataException(Resources.ProviderCatalog.InvalidPointMessage());
                            }

                            using var buffer = new MemoryStream();
                            using (var writer = new Utf8JsonWriter(buffer))
                            {
                                writer.WriteStartArray();
                                foreach (ChartIndicatorPointDto point in chunk)
                                {
                                    writer.WriteStartArray();
                                    writer.WriteNumberValue(point.DisplayBarIndex);
                                    writer.WriteNumberValue(point.Timestamp.Ticks);
                                    // The value is written as an invariant-culture string so the
                                    // stored text does not depend on the machine's locale.
                                    writer.WriteStringValue(point.Value.ToString(CultureInfo.InvariantCulture));
                                    writer.WriteEndArray();
                                }
                                writer.WriteEndArray();
                            }

                            seriesParameter.Value = seriesIndex;
                            valueKeyParameter.Value = valueKey;
                            chunkParameter.Value = chunkIndex++;
                            // Chunk never yields an empty array, so chunk[0] is safe, and an empty
                            // point list writes no rows at all. The first and last bar indexes
                            // record the bar range that each chunk covers.
                            firstBarParameter.Value = chunk[0].DisplayBarIndex;
                            lastBarParameter.Value = chunk[^1].DisplayBarIndex;
                            payloadParameter.Value = SqliteSchemaChecker.Compress(buffer.ToArray());
                            command.ExecuteNonQuery();
                        }
                    }
                }

                transaction.Commit();
            }

            // The length is read after the using blocks have closed the connection. The series
            // kept in memory carry no points, because the points live in the file.
            return new CacheEntry(
                path,
                new FileInfo(path).Length,
                _clock.GetUtcNow(),
                declarations,
                indicators.Series.Select(WithoutPoints).ToList(),
                indicators.Unavailable);
        }
        catch
        {
            // By this point the using blocks have already disposed the connection. File.Delete
            // does not throw for a missing file, and the bare throw preserves the original
            // exception.
            File.Delete(path);
            throw;
        }
    }

    /// <summary>
    /// The key joins the full path with the length and last-write ticks of both the file and its
    /// companion (zeros when the companion is absent) plus the flag, so any change in size or write
    /// time gives a new key. FileInfo.Length throws if the main file does not exist.
    /// </summary>
    internal static string ComputeCacheKey(string path, bool discriminator)
    {
        var file = new FileInfo(Path.GetFullPath(path));
        var companion = new FileInfo(file.FullName + Resources.ProviderCatalog.CompanionFileSuffix());
        string separator = Resources.ProviderCatalog.KeyFieldSeparator();
        return $"{file.FullName}{Resources.ProviderCatalog.KeyPathSeparator()}{file.Length}{separator}{file.LastWriteTimeUtc.Ticks}{separator}{(companion.Exists ? companion.Length : 0L)}{separator}{(companion.Exists ? companion.LastWriteTimeUtc.Ticks : 0L)}{separator}{discriminator}";
    }

    /// <summary>
    /// Removes least recently used entries, never <paramref name="keepKey"/>,
    /// until both the entry count and the total size are within bounds.
    /// </summary>
    private void EvictExcess(string keepKey)
    {
        // The candidates are snapshotted into an array so that removals can change the map during
        // the loop. The oldest access comes first.
        string[] candidates = _entries
            .Where(entry => entry.Key != keepKey)
            .OrderBy(static entry => entry.Value.LastAccessedAt)
            .Select(static entry => entry.Key)
            .ToArray();
        foreach (string key in candidates)
        {
            // The total is recomputed after each removal. With limits of 3 entries and 100 bytes,
            // and entries A(40, oldest), B(40), C(40) plus the kept D(10): A is removed, leaving 3
            // entries and 90 bytes, and the loop stops. If the kept entry alone exceeds the
            // limits, every other entry is removed.
            if (_entries.Count <= _maxEntries
                && _entries.Values.Sum(static entry => entry.Length) <= _maxBytes)
            {
                return;
            }
            RemoveEntry(key);
        }
    }

    /// <summary>
    /// Deletes cache directories below <paramref name="root"/> whose
    /// lease file can be opened exclusively and still carries the
    /// cache's ownership text.
    /// </summary>
    internal static void PruneStaleDirectories(string root)
    {
        if (!Directory.Exists(root))
        {
            return;
        }

        string[] directories;
        try
        {
            // If the root cannot be listed, the sweep is abandoned without error.
            directories = Directory.GetDirectories(root);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }

        foreach (string directory in directories)
        {
            string leasePath = Path.Combine(directory, Resources.ProviderCatalog.LeaseFileName());
            try
            {
                // Only GUID-named directories are considered, and reparse points are skipped so
                // deletion cannot follow a link elsewhere.
                if (!Guid.TryParseExact(Path.GetFileName(directory), Resources.ProviderCatalog.GuidFormat(), out _)
                    || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }

                // FileShare.None makes this open fail with an IOException while another process
                // holds the lease, so live caches are skipped. A missing lease file is skipped the
                // same way.
                using (var lease = new FileStream(leasePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                using (var reader = new StreamReader(lease, Encoding.UTF8, true, -1, true))
                {
                    // The directory is removed only if the lease text matches exactly.
                    if (reader.ReadToEnd() != Resources.ProviderCatalog.LeaseOwnershipText())
                    {
                        continue;
                    }

                    // The other files are deleted while the lease is still held exclusively.
                    foreach (string file in Directory.EnumerateFiles(directory))
                    {
                        if (file != leasePath)
                        {
                            File.Delete(file);
                        }
                    }
                }

                File.Delete(leasePath);
                // The delete is non-recursive, so a directory that still has subdirectories throws
                // and is left in place.
                Directory.Delete(directory, false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Reads every page of the history described by
    /// <paramref name="expectedPage"/>, rejecting pages that no longer
    /// belong to the same publication.
    /// </summary>
    private static async Task<List<BarDto>> LoadAllBarsAsync(
        Func<bool, int, int, Task<BarPage>> loadPage,
        bool isInitialLoad,
        BarPage expectedPage,
        CancellationToken cancellationToken)
    {
        List<BarDto> bars = [];
        // A TotalCount of zero returns an empty list without calling loadPage.
        while (bars.Count < expectedPage.TotalCount)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Pages are requested from the current count, at most 10,000 bars at a time; 25,000
            // bars take requests of 10,000, 10,000 and 5,000.
            BarPage page = await loadPage(isInitialLoad, bars.Count,
                    Math.Min(10_000, expectedPage.TotalCount - bars.Count))
                .ConfigureAwait(false)
                ?? throw new InvalidDataException(Resources.ProviderCatalog.MissingPageMessage());
            // A changed identity or total means a different publication. An empty page would loop
            // forever, and an oversized page would overshoot the total.
            if (page.Identity != expectedPage.Identity
                || page.TotalCount != expectedPage.TotalCount
                || page.Bars.Count == 0
                || page.Bars.Count > expectedPage.TotalCount - bars.Count)
            {
                throw new InvalidDataException(Resources.ProviderCatalog.InconsistentPageMessage());
            }
            bars.AddRange(page.Bars);
        }
        return bars;
    }

    /// <summary>
    /// An entry holds metadata only; its FilePath holds the stored points.
    /// </summary>
    private sealed record CacheEntry(
        string FilePath,
        long Length,
        DateTimeOffset CreatedAt,
        ChartIndicatorDeclarations Declarations,
        List<ChartIndicatorSeriesDto> Series,
        List<UnavailableChartIndicatorDto> Unavailable)
    {
        /// <summary>
        /// This is the ordering key for EvictExcess. WriteEntry does not set it, so it starts at
        /// the default value.
        /// </summary>
        public DateTimeOffset LastAccessedAt { get; set; }
    }
}
