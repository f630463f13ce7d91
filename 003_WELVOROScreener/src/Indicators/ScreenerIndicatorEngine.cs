using WELVORO.Screener.Models;
using WELVORO.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVORO.Screener.Indicators;

/// <summary>
/// Columns are held by id and indicator instances by plugin key. Several columns can point at one
/// instance, so adding, removing and lookup go through both maps.
/// </summary>
public sealed class ScreenerIndicatorEngine
{
    /// <summary>
    /// When this is null, no new indicator can be created, so a column whose key is not already
    /// present is left out.
    /// </summary>
    private readonly ScreenerPluginIndicatorFactory? _pluginFactory;

    public ScreenerIndicatorEngine() : this(null) { }

    public ScreenerIndicatorEngine(ScreenerPluginIndicatorFactory? pluginFactory)
    {
        _pluginFactory = pluginFactory;
    }

    /// <summary>
    /// Keyed by BuildPluginKey output, which gives one instance per type, parameters and timeframe.
    /// </summary>
    private readonly Dictionary<string, IScreenerPluginIndicator> _pluginIndicators =
        new(StringComparer.Ordinal);

    /// <summary>
    /// A column id missing here means its kind was skipped or the factory gave no indicator.
    /// </summary>
    private readonly Dictionary<string, ScreenerPluginIndicatorColumn> _pluginColumns =
        new(StringComparer.Ordinal);

    public static ScreenerIndicatorEngine Build(
        IEnumerable<ScreenerColumnSpec> columns,
        ScreenerRowSpec rowSpec,
        ScreenerPluginIndicatorFactory? pluginFactory = null)
    {
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(rowSpec);

        var engine = new ScreenerIndicatorEngine(pluginFactory);
        // Columns are added in order. A repeated id replaces the earlier column, unlike AddColumn,
        // which keeps the first.
        foreach (var col in columns)
            engine.AddIndicatorColumn(col, rowSpec);
        return engine;
    }

    /// <summary>Add a plugin indicator column. No-op if a column with the same id already exists.</summary>
    /// <param name="column">Column definition.</param>
    /// <param name="rowSpec">Row for resolving defaults.</param>
    /// <param name="seedBars">Deprecated: no data seeded.</param>
    public void AddColumn(ScreenerColumnSpec column, ScreenerRowSpec rowSpec, IReadOnlyList<Bar>? seedBars)
    {
        ArgumentNullException.ThrowIfNull(column);
        ArgumentNullException.ThrowIfNull(rowSpec);

        // Note: We don't replace existing columns with same ID to avoid warmup issues.
        if (_pluginColumns.ContainsKey(column.Id))
            return;

        AddIndicatorColumn(column, rowSpec);
    }

    /// <summary>Remove a column by column id (plugin or indicator). No-op if not found.</summary>
    /// <param name="columnId">The column id to remove.</param>
    public void RemoveColumn(string columnId)
    {
        ArgumentNullException.ThrowIfNull(columnId);

        // Other columns may share the same indicator instance, so the column entry goes first and
        // the instance only when its key is unused.
        if (_pluginColumns.Remove(columnId, out var pluginCol))
        {
            // Only remove the underlying indicator if no other columns share this plugin key
            if (!_pluginColumns.Values.Any(c =>
                string.Equals(c.PluginKey, pluginCol.PluginKey, StringComparison.Ordinal)))
            {
                _pluginIndicators.Remove(pluginCol.PluginKey);
            }
            return;
        }
    }

    private void AddIndicatorColumn(ScreenerColumnSpec column, ScreenerRowSpec rowSpec)
    {
        // Kinds other than Computed and Indicator are skipped silently.
        if (column.Kind is not (ScreenerColumnKind.Computed or ScreenerColumnKind.Indicator))
            return;

        var effective = ResolveParameters(column, rowSpec);

        // Computed columns: parameter + timeframe defaults in the key (can differ from raw ColumnSpec).
        if (column.Kind == ScreenerColumnKind.Computed)
        {
            // A blank column timeframe falls back to the row's, so leaving it empty and naming the
            // row's timeframe give the same key.
            var computedTf = string.IsNullOrWhiteSpace(column.Timeframe) ? rowSpec.Timeframe : column.Timeframe;
            var computedKey = BuildPluginKey(column.IndicatorType!, effective, computedTf);
            // An existing instance is reused without calling the factory, so the factory runs at
            // most once per key.
            if (_pluginIndicators.TryGetValue(computedKey, out var pluginInd))
            {
                _pluginColumns[column.Id] = new ScreenerPluginIndicatorColumn(column.Id, computedKey, pluginInd, column.OutputKey);
                return;
            }

            if (_pluginFactory is null)
                return;

            // A null result leaves the column unregistered, so lookups for its id return null.
            var newPluginInd = _pluginFactory(column.IndicatorType ?? string.Empty, effective, rowSpec);
            if (newPluginInd is null)
                return;

            _pluginIndicators[computedKey] = newPluginInd;
            _pluginColumns[column.Id] = new ScreenerPluginIndicatorColumn(column.Id, computedKey, newPluginInd, column.OutputKey);
            return;
        }

        // Indicator kind: apply column.Timeframe when set (multi-timeframe plugin indicators).
        // All strategies on the same type+period+timeframe share one instance.
        var indEffectiveTf = !string.IsNullOrWhiteSpace(column.Timeframe) ? column.Timeframe! : rowSpec.Timeframe;
        // Per-column row values override the column's own parameters, key by key.
        var indEffective = new Dictionary<string, double>(column.Parameters, StringComparer.Ordinal);
        if (rowSpec.PerColumnIndicatorParams.TryGetValue(column.Id, out var perCol))
            foreach (var kv in perCol)
                indEffective[kv.Key] = kv.Value;
        var indPluginKey = BuildPluginKey(column.IndicatorType!, indEffective, indEffectiveTf);

        if (_pluginIndicators.TryGetValue(indPluginKey, out var indExisting))
        {
            _pluginColumns[column.Id] = new ScreenerPluginIndicatorColumn(column.Id, indPluginKey, indExisting, column.OutputKey);
            return;
        }

        // With no factory, or a null result, the column is not registered.
        var indNew = _pluginFactory?.Invoke(column.IndicatorType ?? string.Empty, indEffective, rowSpec);
        if (indNew is null)
            return;

        _pluginIndicators[indPluginKey] = indNew;
        _pluginColumns[column.Id] = new ScreenerPluginIndicatorColumn(column.Id, indPluginKey, indNew, column.OutputKey);
    }

    /// <summary>Build deterministic plugin key (includes timeframe when specified): {type}:{p1}:{p2}:...:tf={timeframe}.</summary>
    public static string BuildPluginKey(string indicatorType, IReadOnlyDictionary<string, double> parameters) =>
        BuildPluginKey(indicatorType, parameters, null);

    public static string BuildPluginKey(string indicatorType, IReadOnlyDictionary<string, double> parameters, string? timeframe)
    {
        // The type is trimmed and lowercased, so "RSI " and "rsi" share a key. Parameter names
        // keep their case and compare ordinally.
        var type = (indicatorType ?? string.Empty).Trim().ToLowerInvariant();

        var tfSuffix = string.IsNullOrWhiteSpace(timeframe)
            ? string.Empty
            : $":tf={ScreenerTimeframe.Parse(timeframe)}";

        // Example: "RSI" with no parameters and no timeframe gives the key "rsi".
        if (parameters.Count == 0)
            return $"{type}{tfSuffix}";

        // Ordinal key order and invariant formatting keep the key independent of dictionary order
        // and locale. Example: {period=14, lookback=3} with no timeframe gives
        // "rsi:lookback=3:period=14".
        var ordered = parameters.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key}={p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}");

        return $"{type}:{string.Join(':', ordered)}{tfSuffix}";
    }

    /// <summary>
    /// Always 0.
    /// </summary>
    public int IndicatorCount => 0;
    public int PluginIndicatorCount => _pluginIndicators.Count;
    public IReadOnlyDictionary<string, ScreenerIndicatorColumn> Columns => EmptyColumns; // legacy ScreenerIndicatorColumn no longer maintained; consumers use plugin columns

    public bool HasColumns => _pluginColumns.Count > 0;
    public bool IsPluginColumn(string columnId) => _pluginColumns.ContainsKey(columnId);

    // ScreenerIndicatorColumn usage removed; columns are plugin-backed.
    public ScreenerIndicatorColumn? GetColumn(string columnId) => null;

    public ScreenerPluginIndicatorColumn? GetPluginColumn(string columnId) =>
        _pluginColumns.GetValueOrDefault(columnId);

    /// <summary>
    /// Compatibility only: WELVORO.Screener no longer imports bars or feeds indicators.
    /// </summary>
    /// <param name="bars">Ignored. No Data import occurs in WELVORO.Screener.</param>
    public void Seed(IReadOnlyList<Bar> bars)
    {
        ArgumentNullException.ThrowIfNull(bars);
    }

    /// <summary>Live OnBar is intentionally disabled in data-less WELVORO.Screener flow.</summary>
    /// <param name="bar">Ignored.</param>
    public void OnBar(Bar bar)
    {
        ArgumentNullException.ThrowIfNull(bar);
    }

    /// <summary>
    /// Always null, because values need bars. See the overload below.
    /// </summary>
    public decimal? TryGetValue(string columnId) => null;

    public decimal? TryGetValue(string columnId, IReadOnlyList<Bar> recentBars)
    {
        ArgumentNullException.ThrowIfNull(recentBars);
        // Returns null for an unknown column id and also when the indicator yields no value from
        // these bars.
        if (!_pluginColumns.TryGetValue(columnId, out var pluginCol))
            return null;
        return pluginCol.Extract(recentBars);
    }

    public bool AllReady(IReadOnlyList<Bar>? recentBars)
    {
        ArgumentNullException.ThrowIfNull(recentBars);
        // Each column computes afresh, so an instance shared by several columns is called once per
        // column. The result is true when there are no columns.
        return _pluginColumns.Values.All(c => c.Extract(recentBars) != null);
    }

    /// <summary>
    /// A column without a plugin indicator has nothing to warm up; a plugin column is ready once
    /// it yields a value from these bars.
    /// </summary>
    public bool IsReady(string columnId, IReadOnlyList<Bar> recentBars) =>
        !_pluginColumns.TryGetValue(columnId, out var column) || column.Extract(recentBars) != null;

    /// <summary>
    /// This passes an empty bar list, so readiness depends on what each indicator returns with no
    /// bars.
    /// </summary>
    public bool AllReady() => AllReady([]);

    private static readonly IReadOnlyDictionary<string, ScreenerIndicatorColumn> EmptyColumns =
        new Dictionary<string, ScreenerIndicatorColumn>(StringComparer.Ordinal);

    /// <summary>
    /// The column's dictionary is copied, not changed.
    /// </summary>
    private static Dictionary<string, double> ResolveParameters(
        ScreenerColumnSpec column,
        ScreenerRowSpec rowSpec)
    {
        // Merge column-specific defaults with the per-column overlay (highest priority).
        var result = new Dictionary<string, double>(column.Parameters, StringComparer.Ordinal);

        if (rowSpec.PerColumnIndicatorParams.TryGetValue(column.Id, out var perCol))
        {
            foreach (var (k, v) in perCol)
                result[k] = v;
        }

        return result;
    }
}

/// <summary>
/// One column wired to a plugin indicator. Computes the plugin output identified by <see cref="OutputKey"/>.
/// </summary>
public sealed class ScreenerPluginIndicatorColumn
{
    internal ScreenerPluginIndicatorColumn(string columnId, string pluginKey, IScreenerPluginIndicator indicator, string outputKey)
    {
        ColumnId = columnId;
        PluginKey = pluginKey;
        Indicator = indicator;
        OutputKey = outputKey;
    }

    public string ColumnId { get; }
    public string PluginKey { get; }
    public IScreenerPluginIndicator Indicator { get; }
    public string OutputKey { get; }

    /// <summary>
    /// This recomputes from the given bars on every call. Nothing is cached here.
    /// </summary>
    public decimal? Extract(IReadOnlyList<Bar> recentBars) => Indicator.Compute(recentBars, OutputKey);
}
