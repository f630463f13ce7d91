using WELVORO.Core.Models;
using WELVORO.Screener.Indicators;
using WELVORO.Screener.Models;
using App.ScreenerRows;

namespace WELVORO.Screener;

/// <summary>
///     Stateful screener engine. Holds one state object per row and exposes the row values and history.
/// </summary>
public sealed partial class ScreenerSession
{
    private const int ReservedSlotCount = 8;

    private const int MinBarsPerRow = 256;
    private const int MaxBarsPerRow = 12000;
    internal const int MaxHistoryBars = 20000;
    private readonly ScreenerConfig config;
    private readonly List<ScreenerGroupSpec> groupSpecs;
    private readonly ScreenerConditionalFormatter conditionalFormatter;
    private readonly Func<string /*format*/, string /*currency*/, int /*decimals*/> decimalsResolver;
    private readonly IReadOnlyDictionary<string, int> requiredHistoryByRowId;
    private readonly int requiredHistoryBars;
    private readonly ScreenerCriteria criteria;

    // Copies of the config's column/row/text-row lists owned by this session; the config-supplied lists are never mutated.
    private readonly List<ScreenerColumnSpec> columnSpecs;
    private readonly List<ScreenerRowSpec> rowSpecs;
    private readonly List<ScreenerTextRowSpec> TextRows;
    private readonly Dictionary<string, ScreenerRowState> rowStates = new(StringComparer.Ordinal);

    // Serializes structural edits against snapshot reads.
    private readonly object syncRoot = new();
    private readonly ScreenerAlertEngine AlertEngine;
    private readonly Func<Symbol, Timeframe, Timeframe> effectiveResolutionResolver;
    private readonly ScreenerPluginIndicatorFactory? pluginFactory;
    private readonly Dictionary<(string SessionId, string RowId), ScreenerCellValue> cellValues = new();
    private readonly List<ScreenerAlertEvent> PendingAlerts = new();
    private readonly Func<DateTime> clock;

    public ScreenerSession(
        ScreenerConfig config,
        Func<ScreenerRowSpec, Symbol>? symbolResolver = null,
        Func<string /*format*/, string /*currency*/, int /*decimals*/>? decimalsResolver = null,
        Func<DateTime>? clock = null,
        Func<Symbol, Timeframe, Timeframe>? effectiveResolutionResolver = null,
        ScreenerPluginIndicatorFactory? pluginFactory = null,
        IReadOnlyDictionary<string, int>? requiredHistoryByRowId = null)
    {
        this.config = config ?? throw new ArgumentNullException(nameof(config));
        columnSpecs = [.. config.Columns];
        groupSpecs = [.. config.Groups];
        TextRows = [.. config.TextRows];
        rowSpecs = [.. config.Rows];
        criteria = config.Criteria;
        conditionalFormatter = new ScreenerConditionalFormatter(config.ConditionalFormats);
        this.pluginFactory = pluginFactory;
        var resolveSymbol = symbolResolver ?? ((ScreenerRowSpec r) => Symbol.Parse(r.Symbol));
        // By default every format and currency resolves to 2 decimals.
        this.decimalsResolver = decimalsResolver ?? ((_, _) => 2);
        // By default the parsed timeframe is kept unchanged.
        this.effectiveResolutionResolver = effectiveResolutionResolver ?? ((_, baseResolution) => baseResolution);
        AlertEngine = new ScreenerAlertEngine(config.Alerts, clock);
        this.requiredHistoryByRowId = requiredHistoryByRowId ?? new Dictionary<string, int>(StringComparer.Ordinal);
        // Every row state is built with this session-wide total, so it must be computed before the
        // loop below.
        requiredHistoryBars = ComputeHistoryBars(config, this.requiredHistoryByRowId);
        this.clock = clock ?? (() => DateTime.UtcNow);

        foreach (var row in config.Rows)
        {
            var symbol = resolveSymbol(row);
            var baseResolution = ScreenerTimeframe.Parse(row.Timeframe);
            var effectiveResolution = this.effectiveResolutionResolver(symbol, baseResolution);
            // Indexer assignment means a later row with a duplicate RowId replaces the earlier
            // state, while rowSpecs keeps both.
            rowStates[row.RowId] = new ScreenerRowState(row, symbol, columnSpecs, requiredHistoryBars, effectiveResolution,
                this.pluginFactory);
        }
    }

    /// <summary>
    ///     Returns the resolved (post-Auto) timeframe for the row matching <paramref name="rowId" />, or
    ///     <see langword="null" /> when the row is not found.
    /// </summary>
    public Timeframe? GetEffectiveTimeframe(string rowId)
    {
        if (!rowStates.TryGetValue(rowId, out var state))
            return null;

        return state.EffectiveTimeframe;
    }

    /// <summary>
    ///     Returns an isolated export config snapshot. The returned column, row, group, and text-row collections are
    ///     copies of the current contents; all other values remain the source config values.
    ///     The snapshot is captured under the session's internal synchronization so it cannot show a structurally
    ///     partial edit.
    /// </summary>
    public ScreenerConfig ExportConfig()
    {
        lock (syncRoot)
        {
            return config with
            {
                Columns = [.. columnSpecs],
                Rows = [.. rowSpecs],
                Groups = [.. groupSpecs],
                TextRows = [.. TextRows]
            };
        }
    }

    /// <summary>Required closed-bar history for one row.</summary>
    public int GetRequiredHistoryBars(string rowId) =>
        rowStates.TryGetValue(rowId, out var state) ? ComputeLookbackBars(state) : 1;

    /// <summary>Row specification plus a copy of its recent bars.</summary>
    public (ScreenerRowSpec Spec, IReadOnlyList<Bar> Bars)? TryGetRowRecentBars(string rowId)
    {
        lock (syncRoot)
        {
            // The bars are copied while the lock is held, so the caller's list does not change as
            // new bars arrive.
            return rowStates.TryGetValue(rowId, out var state)
                ? (state.Spec, state.RecentBars.ToArray())
                : null;
        }
    }

    /// <summary>
    /// Builds chart bars for <paramref name="rowId"/> under the session's internal synchronization.
    /// </summary>
    public (ScreenerRowSpec Spec, IReadOnlyList<Bar> Bars)? TryBuildHoverChartBars(string rowId, int count)
    {
        // Checked before taking the lock, so an invalid count throws even for an unknown row.
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        lock (syncRoot)
        {
            return rowStates.TryGetValue(rowId, out var state)
                ? (state.Spec, GetRecentBars(state, count))
                : null;
        }
    }

    /// <summary>Computes the history length needed by the configured rows and columns.</summary>
    private static int ComputeHistoryBars(
        ScreenerConfig config, IReadOnlyDictionary<string, int> requiredHistoryByRowId)
    {
        var required = MinBarsPerRow;
        foreach (int value in requiredHistoryByRowId.Values)
            required = Math.Max(required, value);
        foreach (var row in config.Rows)
        {
            // LookbackBars and the per-row overrides above are taken without a range check. Only
            // the final clamp bounds them, so 15000 becomes 12000.
            required = Math.Max(required, row.LookbackBars);
            foreach (var values in row.PerColumnIndicatorParams.Values)
            {
                foreach (double length in values.Values)
                {
                    // Lengths at or above MaxBarsPerRow are skipped rather than capped, so one
                    // oversized parameter cannot push history to the maximum. NaN fails both
                    // comparisons and is skipped too. A length of 20.5 counts as 21 but still
                    // stays under the 256 floor, while 500 raises the total to 500.
                    if (length > 0d && length < MaxBarsPerRow)
                        required = Math.Max(required, (int)Math.Ceiling(length));
                }
            }
        }

        foreach (var column in config.Columns)
        {
            if (column.Kind == ScreenerColumnKind.Sparkline)
                required = Math.Max(required, GetSparklineHistoryLength(column));

            // Only indicator and computed parameters are read as bar lengths. Sparkline length is
            // counted just above, and other column kinds add nothing.
            if (column.Kind is not (ScreenerColumnKind.Indicator or ScreenerColumnKind.Computed))
                continue;

            foreach (double parameter in column.Parameters.Values)
            {
                if (parameter > 0d && parameter < MaxBarsPerRow)
                    required = Math.Max(required, (int)Math.Ceiling(parameter));
            }
        }

        // The result is always between 256 and 12000, even when nothing raised it above the floor.
        return Math.Clamp(required, MinBarsPerRow, MaxBarsPerRow);
    }

    public IReadOnlyList<ScreenerColumnSpec> CurrentColumns
    {
        get
        {
            lock (syncRoot)
            {
                // The array copy keeps later column edits from reaching the caller.
                return Array.AsReadOnly(columnSpecs.ToArray());
            }
        }
    }

    public Symbol? GetSymbol(string rowId) => rowStates.TryGetValue(rowId, out var state) ? state.Symbol : null;

    /// <summary>
    /// An unknown row counts as warming up.
    /// </summary>
    public bool RowWarmingUp(string rowId) => !rowStates.TryGetValue(rowId, out var state) || state.WarmingUp;

    public bool RowStale(string rowId)
    {
        // An unknown row counts as stale.
        if (!rowStates.TryGetValue(rowId, out var state))
            return true;
        // Honour wall-clock progress when no tick has arrived yet: a row that never receives any tick is
        // reported stale if the wall clock advances strictly past StalenessThreshold.
        lock (syncRoot)
        {
            return IsRowStale(state);
        }
    }

    private bool IsRowStale(ScreenerRowState state)
    {
        // Called WITHOUT lock acquisition by internal callers that already hold syncRoot.
        if (!state.HasData)
            return true;

        // A row with data but no receive time is still stale.
        var lastMs = state.LastReceivedUtc;
        if (lastMs == null)
            return true;

        // LastReceivedUtc is compared against clock(), so a supplied clock must be on the same
        // time basis. The default clock uses UTC.
        var age = clock() - lastMs.GetValueOrDefault();
        var threshold = state.StalenessThreshold;
        // The comparison is strict. With a 30 s threshold, an age of exactly 30 s is fresh and
        // 30.001 s is stale.
        return age > threshold;
    }

    public bool RowPassed(string rowId)
    {
        lock (syncRoot)
        {
            // An unknown row never passes.
            return rowStates.TryGetValue(rowId, out var state) && state.Passed;
        }
    }

    /// <summary>
    ///     Evaluates one criteria clause against the row's latest retained <see cref="IScreenerRowValues" />
    ///     and, when present, its previous retained value — entirely under the session's internal lock, so the clause
    ///     is read against the same snapshot as <see cref="RowPassed" />. Returns <see langword="false" /> for an
    ///     unknown row or when no current value is retained.
    /// </summary>
    public bool EvaluateRowClause(string rowId, CriteriaClause clause)
    {
        ArgumentNullException.ThrowIfNull(clause);
        lock (syncRoot)
        {
            if (!rowStates.TryGetValue(rowId, out var state) || state.Current is not { } current)
                return false;
            // Previous may be absent, and the evaluator receives it as it is.
            return ScreenerCriteriaEvaluator.Evaluate(clause, current, state.Previous);
        }
    }

    /// <summary>
    ///     Reads the latest value for the row/column pair under the session's internal synchronization.
    ///     Returns <see langword="null" /> for an unknown row or before current values are retained.
    /// </summary>
    public decimal? GetRowColumnValue(string rowId, string columnId)
    {
        lock (syncRoot)
        {
            return rowStates.TryGetValue(rowId, out var state) ? state.Current?.GetColumnValue(columnId) : null;
        }
    }
}
