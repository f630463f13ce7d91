using System.Globalization;
using System.Text.Json;
using App.Conversion;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using Microsoft.Data.Sqlite;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

/// <summary>
/// The cache's folder and lease, the entries it holds, the full build when the
/// declarations alone do not answer, and the reading back of a stored entry.
/// </summary>
public sealed partial class PersistedChartIndicatorCache
{
    private readonly Dictionary<string, CacheEntry> _entries = new(StringComparer.Ordinal);

    private readonly CancellationTokenSource _stopping = new();

    /// <param name="root">The cache's own folder, created with its lease when the first entry is written.</param>
    public PersistedChartIndicatorCache(string root, long maxBytes, int maxEntries, TimeSpan maxAge, TimeProvider? clock = null)
    {
        _root = root;
        _maxBytes = maxBytes;
        _maxEntries = maxEntries;
        _maxAge = maxAge;
        _clock = clock ?? TimeProvider.System;
        _ownerLoop = ExpireEntriesAsync(_stopping.Token);
    }

    /// <summary>Removes entries older than the maximum age, once a minute, until the cache is disposed.</summary>
    private async Task ExpireEntriesAsync(CancellationToken stopping)
    {
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromMinutes(1), _clock, stopping).ConfigureAwait(false);
                lock (_entries)
                {
                    DateTimeOffset cutoff = _clock.GetUtcNow() - _maxAge;
                    foreach (string key in _entries.Where(entry => entry.Value.CreatedAt < cutoff).Select(entry => entry.Key).ToArray())
                        RemoveEntry(key);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Creates the cache folder and takes its lease once, before the first entry is written.</summary>
    private void Prepare()
    {
        if (Interlocked.Exchange(ref _prepared, 1) != 0)
            return;
        Directory.CreateDirectory(_root);
        _ownerLease = new FileStream(Path.Combine(_root, OwnerLeaseName), FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        _ownerLease.Write(System.Text.Encoding.UTF8.GetBytes(OwnershipBody));
        _ownerLease.Flush();
    }

    private async Task<ChartIndicatorLoadResult> BuildFallbackAsync(
        BacktestRequest request,
        string identity,
        PriceChartSettings settings,
        bool includeCompletedBar,
        bool continuous,
        int totalCount,
        int firstPageCount,
        Func<bool, int, int, Task<BarPage>> loadPage,
        AlgorithmFactory factory,
        PluginAlgorithmLoader pluginLoader,
        IChartSessionCalendar calendar,
        CancellationToken cancellationToken,
        string? calendarRevision)
    {
        ObjectDisposedException.ThrowIf(Interlocked.Read(ref _disposed) != 0, this);
        string key = string.Join('|', identity, settings.ChartType, settings.RenkoBrickSize?.ToString(CultureInfo.InvariantCulture),
            includeCompletedBar, continuous, totalCount, calendarRevision,
            string.Join(',', request.RequiredPluginRuntimePayloadHashes!.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key + "=" + pair.Value)));
        CacheEntry? cached;
        lock (_entries)
        {
            if (_entries.TryGetValue(key, out cached))
                cached.LastAccessedAt = _clock.GetUtcNow();
        }
        if (cached is not null)
            return new ChartIndicatorLoadResult(cached.Declarations, ReadEntry(cached, cancellationToken));

        try
        {
            // The first page gives the publication (identity and total) that every later page must match.
            BarPage firstPage = await loadPage(true, 0, firstPageCount).ConfigureAwait(false);
            List<BarDto> bars = await LoadAllBarsAsync(loadPage, false, firstPage, cancellationToken).ConfigureAwait(false);
            ChartIndicatorDeclarations declarations;
            using (factory.PinPluginPayloads(request.RequiredPluginRuntimePayloadHashes))
            {
                List<ChartIndicatorDefinition> declared = factory.Create(request.Algorithm, request.Parameters, request.Folder)?.ChartIndicators.ToList() ?? [];
                declarations = new ChartIndicatorDeclarations(declared, declared.Select(AlgorithmMetadata.ToIndicatorInfo).ToList());
            }

            List<Bar> sourceBars = PriceChartProjector.RestoreStoredBars(bars, (string?)null);
            IReadOnlyList<BarDto> displayBars = settings == PriceChartSettings.Candlestick
                ? bars
                : PriceChartProjector.PreservePersistedSymbols(PriceChartProjector.Project(sourceBars, settings), bars);
            ChartIndicatorBuildResult indicators = ChartIndicatorSeriesBuilder.BuildAvailable(
                declarations.Indicators, sourceBars, displayBars, calendar, pluginLoader, cancellationToken);

            Prepare();
            CacheEntry entry = WriteEntry(declarations, indicators, cancellationToken);
            lock (_entries)
            {
                if (_entries.Remove(key, out CacheEntry? replaced))
                    File.Delete(replaced.FilePath);
                entry.LastAccessedAt = _clock.GetUtcNow();
                _entries[key] = entry;
                EvictExcess(key);
            }
            return new ChartIndicatorLoadResult(declarations, indicators);
        }
        catch (Exception ex) when (ChartIndicatorSeriesBuilder.IsRecoverableMarketLoadFailure(ex))
        {
            return CreateUnavailable(identity, ChartIndicatorSeriesBuilder.DescribeFailure(ex));
        }
    }

    /// <summary>The series of a stored entry with their points read back from its file.</summary>
    private ChartIndicatorBuildResult ReadEntry(CacheEntry entry, CancellationToken cancellationToken)
    {
        var points = new Dictionary<(long Series, string ValueKey), List<ChartIndicatorPointDto>>();
        using (SqliteConnection connection = OpenConnection(entry.FilePath, true))
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = Resources.ProviderCatalog.SelectChunksSql();
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var key = (reader.GetInt64(0), reader.GetString(1));
                if (!points.TryGetValue(key, out List<ChartIndicatorPointDto>? list))
                    points[key] = list = [];
                using JsonDocument chunk = JsonDocument.Parse(SqliteSchemaChecker.Decompress((byte[])reader[2]));
                foreach (JsonElement point in chunk.RootElement.EnumerateArray())
                {
                    list.Add(new ChartIndicatorPointDto
                    {
                        DisplayBarIndex = point[0].GetInt32(),
                        Timestamp = new DateTime(point[1].GetInt64(), DateTimeKind.Utc),
                        Value = decimal.Parse(point[2].GetString()!, CultureInfo.InvariantCulture),
                    });
                }
            }
        }

        List<ChartIndicatorPointDto> PointsOf(int series, string valueKey) =>
            points.TryGetValue((series, valueKey), out List<ChartIndicatorPointDto>? list) ? list : [];
        return new ChartIndicatorBuildResult(
            entry.Series.Select((series, index) => series with
            {
                Points = PointsOf(index, string.Empty),
                Timestamps = series.Timestamps.Keys.ToDictionary(valueKey => valueKey, valueKey => PointsOf(index, valueKey)),
            }).ToList(),
            entry.Unavailable);
    }

    private static ChartIndicatorLoadResult CreateUnavailable(string identity, string reason) =>
        new(ChartIndicatorDeclarations.Empty, new ChartIndicatorBuildResult([], [new UnavailableChartIndicatorDto { IndicatorId = identity, Reason = reason }]));

    private static SqliteConnection OpenConnection(string path, bool readOnly)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>A computed indicator needs its plug-in run over the bars; a declared-only one does not.</summary>
    private static bool RequiresRuntimeComputation(ChartIndicatorDefinition definition) => definition.IsComputed;

    /// <summary>A chunk stores index, time and value only, so a point that carries its display occurrence cannot be stored.</summary>
    private static bool IsUnpersistablePoint(ChartIndicatorPointDto point) => point.DisplayOccurrence is not null;

    /// <summary>The series as it is kept in memory: its description and value keys, its points in the file.</summary>
    private static ChartIndicatorSeriesDto WithoutPoints(ChartIndicatorSeriesDto series) => series with
    {
        Points = [],
        Timestamps = (series.Timestamps ?? []).ToDictionary(pair => pair.Key, _ => new List<ChartIndicatorPointDto>()),
    };

    /// <summary>Forgets an entry and deletes its file.</summary>
    private void RemoveEntry(string key)
    {
        if (_entries.Remove(key, out CacheEntry? entry))
            File.Delete(entry.FilePath);
    }

    /// <summary>
    /// The API's cache: a GUID-named folder of its own under the parent, after the folders that
    /// stopped caches left behind are pruned.
    /// </summary>
    public static PersistedChartIndicatorCache CreateUnder(string parentFolder, long maxBytes, int maxEntries, TimeSpan maxAge)
    {
        PruneStaleDirectories(parentFolder);
        return new PersistedChartIndicatorCache(
            Path.Combine(parentFolder, Guid.NewGuid().ToString(Resources.ProviderCatalog.GuidFormat())), maxBytes, maxEntries, maxAge);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _stopping.Cancel();
        await _ownerLoop.ConfigureAwait(false);
        _stopping.Dispose();
        lock (_entries)
        {
            foreach (string key in _entries.Keys.ToArray())
                RemoveEntry(key);
        }
        if (_ownerLease is not null)
        {
            await _ownerLease.DisposeAsync().ConfigureAwait(false);
            File.Delete(Path.Combine(_root, OwnerLeaseName));
            Directory.Delete(_root, false);
        }
    }
}
