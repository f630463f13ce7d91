/*
 * Keeps prescreen definitions in the prescreen store and their runs in memory. Each run is an
 * ActiveRun keyed by run id, whose snapshot is replaced under a lock as RunAsync moves through
 * scanning to a final stage. RunAsync evaluates candidates in parallel through EvaluateAsync,
 * which loads bars once per timeframe and computes each filter's metric with MetricAt or
 * ColumnValueAsync. Finish then writes the final snapshot and copies a summary onto the stored
 * definition. Run history lives only in memory and is pruned to the newest finished runs.
 */
using System.Collections.Concurrent;
using System.Globalization;
using WELVORO.Api.Models;
using WELVORO.Api.Services.Fundamentals;
using WELVORO.Api.Services.Instruments;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using WELVORO.Core.Security;
using WELVORO.Data.Loading;
using WELVORO.Screener;
using WELVORO.Screener.Data;
using WELVORO.Screener.Models;

namespace WELVORO.Api.Services.Screener.Prescreen;

/// <summary>
/// Runs prescreens in the background: each candidate symbol's recent stored bars are loaded, every
/// filter's metric is computed on them, and the symbols that pass every filter are kept, ordered
/// by the sort filter and capped at the target's row count. When the target names a screener
/// configuration, the passing rows open in a new screener session built from it.
/// </summary>
public sealed partial class ScreenerPrescreenService
{
    /// <summary>
    /// Held only in memory and keyed by ordinal run id, so run listings start empty after a
    /// restart.
    /// </summary>
    private readonly ConcurrentDictionary<string, ActiveRun> states = new(StringComparer.Ordinal);
    private readonly IDataLoader loader;

    public ScreenerPrescreenService(
        ScreenerManager manager,
        InstrumentGroupStore groupStore,
        ScreenerConfigStore configStore,
        ScreenerPrescreenStore store,
        MassiveFundamentalsService fundamentals,
        WelvoroConfiguration configuration,
        IBrokerCredentialService credentials,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
    {
        this.manager = manager;
        this.groupStore = groupStore;
        this.configStore = configStore;
        this.store = store;
        this.fundamentals = fundamentals;
        this.configuration = configuration;
        this.credentials = credentials;
        this.loggerFactory = loggerFactory;
        logger = loggerFactory.CreateLogger<ScreenerPrescreenService>();
        // One file loader over the configured data folder serves every scan and every column
        // session.
        loader = new FileDataLoader(configuration.DataFolder, loggerFactory.CreateLogger<FileDataLoader>(), null);
    }

    public ScreenerPrescreenStore Store => store;

    public ScreenerPrescreenListResponse ListDefinitions() => new() { Definitions = store.List().ToList() };

    public ScreenerPrescreenDefinition? GetDefinition(string id) => store.Get(id);

    public ScreenerPrescreenCapabilities GetCapabilities()
    {
        var availability = fundamentals.GetAvailability();
        return new ScreenerPrescreenCapabilities
        {
            MaximumUniverse = MaximumUniverse,
            FundamentalsAvailable = availability.Available,
            FundamentalsUnavailableReason = availability.Available ? null : MassiveFundamentalsService.UnavailableReason,
        };
    }

    /// <summary>Validates and stores the definition under the route id, keeping its run history.</summary>
    public ScreenerPrescreenDefinition UpsertDefinition(string id, ScreenerPrescreenDefinition definition)
    {
        // An invalid definition throws ArgumentException carrying Validate's message.
        var problem = Validate(definition);
        if (problem is not null) throw new ArgumentException(problem);
        var existing = store.Get(id);
        var now = DateTime.UtcNow;
        // The route id wins over any id in the body. Creation time, last run, status and last
        // error come from the stored copy, so editing a definition keeps its history, and a new
        // definition starts idle.
        var saved = definition with
        {
            Id = id,
            CreatedAtUtc = existing?.CreatedAtUtc ?? now,
            UpdatedAtUtc = now,
            LastRun = existing?.LastRun,
            Status = existing?.Status ?? ScreenerPrescreenStatus.Idle,
            LastError = existing?.LastError,
        };
        store.Save(saved);
        return saved;
    }

    public bool DeleteDefinition(string id) => store.Delete(id);

    /// <summary>Starts an unsaved definition; a missing one is refused as an argument error.</summary>
    public Task<ScreenerPrescreenRunStarted> StartRunAsync(ScreenerPrescreenDefinition? definition)
    {
        if (definition is null) throw new ArgumentException("A prescreen definition is required.");
        // The definition's id is cleared, so an id sent in the body is not used for this run.
        return Task.FromResult(new ScreenerPrescreenRunStarted { RunId = Start(definition with { Id = string.Empty }) });
    }

    public Task<ScreenerPrescreenRunStarted> StartRunAsync(string id)
    {
        // An unknown id throws KeyNotFoundException.
        var definition = store.Get(id) ?? throw new KeyNotFoundException("Prescreen \"" + id + "\" was not found.");
        return Task.FromResult(new ScreenerPrescreenRunStarted { RunId = Start(definition) });
    }

    /// <summary>
    /// Lists newest first by start time, either all in-memory runs or those of one definition.
    /// </summary>
    public List<ScreenerPrescreenRun> ListRuns(string? definitionId) =>
        states.Values
            .Select(static state => state.Snapshot)
            .Where(run => definitionId is null || run.DefinitionId == definitionId)
            .OrderByDescending(static run => run.StartedAtUtc)
            .ToList();

    public ScreenerPrescreenRun? GetRun(string runId) => states.TryGetValue(runId, out var state) ? state.Snapshot : null;

    /// <summary>Requests cancellation of a running run. Returns false for unknown or finished runs.</summary>
    public bool CancelRun(string runId)
    {
        // An unknown or finished run returns false. Otherwise the token is signalled and true
        // returned, although the run ends only when the scan observes it.
        if (!states.TryGetValue(runId, out var state) || state.Finished) return false;
        state.Cancellation.Cancel();
        return true;
    }

    public bool IsRunning(string definitionId) =>
        states.Values.Any(state => !state.Finished && state.Snapshot.DefinitionId == definitionId);

    /// <summary>Keeps the 50 newest finished runs in memory and forgets the older ones.</summary>
    private void PruneFinished()
    {
        // Orders finished runs newest first, keeps 50 and removes the rest; running runs are never
        // removed. ToList collects the list before any removal from the map.
        foreach (var old in states.Values.Where(static state => state.Finished)
                     .OrderByDescending(static state => state.Snapshot.StartedAtUtc).Skip(50).ToList())
            states.TryRemove(old.Snapshot.RunId, out _);
    }

    /// <summary>
    /// The summary written onto a definition at start: stage queued, no session, no completion
    /// time, zero counts, the target's row cap, and false in the last position, which Finish sets
    /// to true.
    /// </summary>
    private static ScreenerPrescreenDefinition MarkStarted(ScreenerPrescreenDefinition current, ActiveRun entry) => current with
    {
        Status = ScreenerPrescreenStatus.Running,
        LastError = null,
        LastRun = new ScreenerPrescreenRunSummary(entry.Snapshot.RunId, string.Empty, entry.Snapshot.StartedAtUtc, null, 0, 0, current.Target.MaxRows, ScreenerPrescreenStages.Queued, false),
    };

    /// <summary>Column metrics are computed inside the target screener configuration.</summary>
    private static bool NeedsConfig(ScreenerPrescreenFilter filter) =>
        filter.Metric.Kind == ScreenerPrescreenMetricKinds.Column || filter.CompareTo?.Kind == ScreenerPrescreenMetricKinds.Column;

    /// <summary>
    /// An empty timeframe shows as 1m.
    /// </summary>
    private static string TimeframeLabel(string? timeframe) => string.IsNullOrWhiteSpace(timeframe) ? "1m" : timeframe;

    private async Task RunAsync(ActiveRun entry, ScreenerPrescreenDefinition definition)
    {
        var warnings = new List<string>();
        var cancellationToken = entry.Cancellation.Token;
        try
        {
            var candidates = LoadCandidates(definition, warnings);
            // Candidates beyond MaximumUniverse are dropped with a warning, keeping the first ones
            // in load order.
            if (candidates.Count > MaximumUniverse)
            {
                warnings.Add($"Only the first {MaximumUniverse} of {candidates.Count} symbols were scanned.");
                candidates = candidates.Take(MaximumUniverse).ToList();
            }
            ScreenerConfig? config = null;
            if (!string.IsNullOrWhiteSpace(definition.Target.ConfigName))
            {
                // A named configuration that cannot be loaded fails the whole run before any
                // scanning.
                config = configStore.Load(definition.Target.ConfigName)
                    ?? throw new InvalidOperationException("Screener configuration \"" + definition.Target.ConfigName + "\" was not found.");
            }
            entry.Update(run => run with { Stage = ScreenerPrescreenStages.Scanning, TotalSymbols = candidates.Count });
            // Each passing row is paired with its candidate index, because parallel bodies finish
            // in no fixed order.
            var passing = new ConcurrentBag<(int Index, ScreenerPrescreenRowResult Row)>();
            // At most ScanConcurrency symbols run at once. The run's token stops new ones and ends
            // in OperationCanceledException, which is caught below as a cancellation.
            await Parallel.ForEachAsync(
                candidates.Select(static (candidate, index) => (candidate.Market, candidate.Symbol, Index: index)),
                new ParallelOptions { MaxDegreeOfParallelism = ScanConcurrency, CancellationToken = cancellationToken },
                async (candidate, token) =>
                {
                    try
                    {
                        var row = await EvaluateAsync(candidate.Market, candidate.Symbol, definition, config, token).ConfigureAwait(false);
                        if (row is not null) passing.Add((candidate.Index, row));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // One symbol's failure becomes a warning instead of failing the run. The
                        // list is locked because bodies append to it concurrently, and
                        // cancellation still propagates.
                        lock (warnings) warnings.Add(candidate.Market + ":" + candidate.Symbol + " was skipped: " + ex.Message);
                    }
                    // Counted for every symbol once it is done, whether it passed, failed or was
                    // skipped.
                    entry.Update(static run => run with { ScannedSymbols = run.ScannedSymbols + 1 });
                }).ConfigureAwait(false);

            var sortBy = definition.Target.SortByFilterId;
            // Rows are ordered by the named filter's value, highest first, with ties broken by
            // candidate order, then capped at MaxRows. A null value sorts last. For example,
            // values 5, null and 7 at indices 0, 1 and 2 give 7, 5, null.
            var rows = passing
                .OrderByDescending(item => sortBy is null ? null : item.Row.Values.GetValueOrDefault(sortBy))
                .ThenBy(static item => item.Index)
                .Select(static item => item.Row)
                .Take(definition.Target.MaxRows)
                .ToList();
            // Session rows get the ids r0, r1 and so on in result order, and use the
            // configuration's default timeframe.
            var sessionId = config is null ? null : manager.CreateSession(config with
            {
                Rows = rows.Select((row, index) => new ScreenerRowSpec
                {
                    RowId = "r" + index.ToString(CultureInfo.InvariantCulture),
                    Symbol = row.Symbol,
                    Market = row.Market,
                    Timeframe = config.DefaultTimeframe,
                }).ToList(),
            });
            Finish(entry, ScreenerPrescreenStages.Completed, rows, warnings, null, sessionId);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run keeps its warnings but no rows.
            Finish(entry, ScreenerPrescreenStages.Cancelled, [], warnings, null, null);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Prescreen {Name} failed", definition.Name);
            Finish(entry, ScreenerPrescreenStages.Failed, [], warnings, ex.Message, null);
        }
    }

    /// <summary>
    /// Sets the final stage, then Finished, then updates the stored definition. A run without a
    /// definition id stops after its snapshot.
    /// </summary>
    private void Finish(ActiveRun entry, string stage, List<ScreenerPrescreenRowResult> rows, List<string> warnings, string? error, string? sessionId)
    {
        var completedAt = DateTime.UtcNow;
        // The warnings are copied, so the snapshot does not share the list that scan bodies
        // appended to.
        entry.Update(run => run with { Stage = stage, Rows = rows, Warnings = warnings.ToList(), Error = error, CompletedAtUtc = completedAt });
        entry.Finished = true;
        var run = entry.Snapshot;
        if (run.DefinitionId is null) return;
        // Completed and cancelled map to their own statuses; any other stage counts as failed.
        store.Update(run.DefinitionId, current => current with
        {
            Status = stage switch
            {
                ScreenerPrescreenStages.Completed => ScreenerPrescreenStatus.Completed,
                ScreenerPrescreenStages.Cancelled => ScreenerPrescreenStatus.Cancelled,
                _ => ScreenerPrescreenStatus.Failed,
            },
            LastError = error,
            LastRun = new ScreenerPrescreenRunSummary(run.RunId, sessionId ?? string.Empty, run.StartedAtUtc, completedAt,
                rows.Count, run.ScannedSymbols, current.Target.MaxRows, stage, true),
        });
    }

    /// <summary>The row with every filter's value when all filters pass, otherwise null.</summary>
    private async Task<ScreenerPrescreenRowResult?> EvaluateAsync(string market, string symbol, ScreenerPrescreenDefinition definition,
        ScreenerConfig? config, CancellationToken cancellationToken)
    {
        var parsed = Symbol.Parse(symbol);
        // Bars load once per timeframe for this symbol and are shared by all its filters. The key
        // is the timeframe text, case-insensitive, and empty when none is given.
        var barsByTimeframe = new Dictionary<string, IReadOnlyList<Bar>>(StringComparer.OrdinalIgnoreCase);
        async Task<(decimal? Current, decimal? Previous)> ValueAsync(ScreenerPrescreenMetric metric)
        {
            // A column metric yields only a current value, with null as its previous value.
            if (metric.Kind == ScreenerPrescreenMetricKinds.Column)
                return (await ColumnValueAsync(metric, market, symbol, config!, cancellationToken).ConfigureAwait(false), null);
            var timeframe = metric.Timeframe ?? string.Empty;
            if (!barsByTimeframe.TryGetValue(timeframe, out var bars))
            {
                // Loads the lookback, or Period + 2 bars when that is larger, so that both the
                // last bar and the one before it have a full period behind them. For example,
                // lookback 20 and period 50 load 52 bars.
                bars = await ScreenerHistoryLoader.GetRecentBarsAsync(loader, parsed, ScreenerTimeframe.Parse(metric.Timeframe),
                    Math.Max(definition.LookbackBars, (metric.Period ?? 0) + 2), cancellationToken).ConfigureAwait(false);
                barsByTimeframe[timeframe] = bars;
            }
            return (MetricAt(metric, bars, 0, symbol), MetricAt(metric, bars, 1, symbol));
        }

        var row = new ScreenerPrescreenRowResult { Market = market, Symbol = symbol };
        for (var index = 0; index < definition.Filters.Count; index++)
        {
            var filter = definition.Filters[index];
            var left = await ValueAsync(filter.Metric).ConfigureAwait(false);
            (decimal? Current, decimal? Previous) right = filter.CompareTo is null ? (filter.Value, filter.Value) : await ValueAsync(filter.CompareTo).ConfigureAwait(false);
            // Crossing above needs the previous left at or below the previous right, and the
            // current left above the current right. For example, 9 vs 10, then 11 vs 10, passes.
            var passed = filter.Comparator switch
            {
                ScreenerComparator.CrossesAbove => Compare(left.Previous, ScreenerComparator.LessOrEqual, right.Previous) && Compare(left.Current, ScreenerComparator.GreaterThan, right.Current),
                ScreenerComparator.CrossesBelow => Compare(left.Previous, ScreenerComparator.GreaterOrEqual, right.Previous) && Compare(left.Current, ScreenerComparator.LessThan, right.Current),
                _ => Compare(left.Current, filter.Comparator, right.Current),
            };
            // The first failing filter drops the symbol without evaluating the remaining filters.
            if (!passed) return null;
            // Stored under FilterIdPrefix plus the filter's position, the key that SortByFilterId
            // is matched against.
            row.Values[FilterIdPrefix + index.ToString(CultureInfo.InvariantCulture)] = left.Current;
        }
        return row;
    }

    /// <summary>The metric on the bar <paramref name="offset"/> bars before the last, or null without enough bars.</summary>
    private decimal? MetricAt(ScreenerPrescreenMetric metric, IReadOnlyList<Bar> bars, int offset, string symbol)
    {
        // Offset 0 is the last bar and 1 the one before it; too few bars give null.
        var last = bars.Count - 1 - offset;
        if (last < 0) return null;
        // A missing period counts as 1.
        var period = metric.Period ?? 1;
        if (metric.Kind == ScreenerPrescreenMetricKinds.Price) return bars[last].Close;
        if (metric.Kind == ScreenerPrescreenMetricKinds.Ratio)
            return last - period >= 0 && bars[last - period].Close != 0m ? bars[last].Close / bars[last - period].Close : null;
        // Any other kind is the average close over the last period bars times the cached shares
        // outstanding. It is null without enough bars or cached shares. For example, period 2 with
        // closes 10 and 12 and 1,000 shares gives 11,000.
        if (last - period + 1 < 0 || !fundamentals.TryGetCached(symbol, out var data, out _) || data?.SharesOutstanding is not { } shares)
            return null;
        var averageClose = Enumerable.Range(last - period + 1, period).Average(index => bars[index].Close);
        return averageClose * shares;
    }

    /// <summary>Seeds a one-row session of the configuration plus the metric's column and reads the column's value.</summary>
    private async Task<decimal?> ColumnValueAsync(ScreenerPrescreenMetric metric, string market, string symbol, ScreenerConfig config,
        CancellationToken cancellationToken)
    {
        var column = metric.Column!;
        // The metric's column replaces any configured column with the same id.
        var columns = config.Columns.Where(existing => existing.Id != column.Id).Append(column).ToList();
        // The single-row session drops criteria and alerts, so only the column values are
        // computed.
        var session = new ScreenerSession(config with
        {
            Columns = columns,
            Rows = [new ScreenerRowSpec { RowId = "row", Symbol = symbol, Market = market, Timeframe = column.Timeframe ?? config.DefaultTimeframe }],
            Criteria = null,
            Alerts = [],
        });
        await session.SeedAsync(new ReplayScreenerDataSource(loader, 0), cancellationToken).ConfigureAwait(false);
        session.EvaluateAllRows();
        var raw = session.BuildRowCells("row").FirstOrDefault(cell => cell.ColumnId == column.Id)?.Raw;
        // A missing cell or a NaN or infinite value gives null. Casting such a double to decimal
        // would throw OverflowException.
        return raw is { } value && double.IsFinite(value) ? (decimal)value : null;
    }

    /// <summary>
    /// Holds one run's state while parallel scan bodies update it. Finished is volatile, so listing
    /// and cancelling read it without the lock.
    /// </summary>
    private sealed class ActiveRun(ScreenerPrescreenRun snapshot)
    {
        private readonly object _sync = new();
        private ScreenerPrescreenRun _snapshot = snapshot;

        public CancellationTokenSource Cancellation { get; } = new();
        public volatile bool Finished;

        public ScreenerPrescreenRun Snapshot
        {
            get { lock (_sync) return _snapshot; }
        }

        public void Update(Func<ScreenerPrescreenRun, ScreenerPrescreenRun> change)
        {
            // The change runs inside the lock, so concurrent ScannedSymbols increments are not
            // lost.
            lock (_sync) _snapshot = change(_snapshot);
        }
    }
}
