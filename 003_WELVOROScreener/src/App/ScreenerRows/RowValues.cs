/*
 * Takes a snapshot of one screener row's values so they can be read later without recomputing.
 * Build walks the column specs once and resolves each value from the quote state, the indicator
 * engine, or precomputed values, depending on the column kind. Indicator results are stored twice:
 * once by column id, and once under a composite indicator key. GetIndicatorValue rebuilds that
 * composite key from an indicator type and its parameters. The dictionaries are filled only inside
 * Build and never change afterwards.
 */
using System;
using System.Collections.Generic;
using WELVORO.Core.Models;
using WELVORO.Screener;
using WELVORO.Screener.Indicators;
using WELVORO.Screener.Models;
using App.Text;

namespace App.ScreenerRows;

internal sealed class RowValues : IScreenerRowValues
{
    /// <summary>
    /// Keyed by column id with ordinal comparison. A missing id reads as null, the same as a stored
    /// null.
    /// </summary>
    private readonly Dictionary<string, decimal?> _columnValues;
    /// <summary>
    /// Keyed by the indicator key, then a separator, then the normalized output key. Only indicator
    /// columns that the engine recognises are added here.
    /// </summary>
    private readonly Dictionary<string, decimal?> _indicatorValues;

    private RowValues(
        Dictionary<string, decimal?> columnValues,
        Dictionary<string, decimal?> indicatorValues)
    {
        _columnValues = columnValues;
        _indicatorValues = indicatorValues;
    }

    public decimal? GetColumnValue(string columnId)
    {
        return _columnValues.TryGetValue(columnId, out var value) ? value : null;
    }

    /// <summary>
    /// Finds a value only if ScreenerIndicatorEngine.BuildPluginKey produces the same key that
    /// Build stored from IndicatorKey or PluginKey.
    /// </summary>
    public decimal? GetIndicatorValue(
        string indicatorType,
        IReadOnlyDictionary<string, double> parameters,
        string outputKey)
    {
        var key = BuildIndicatorValueKey(indicatorType, parameters, outputKey);
        return _indicatorValues.TryGetValue(key, out var value) ? value : null;
    }

    public static RowValues Build(
        IReadOnlyList<ScreenerColumnSpec> columns,
        ScreenerQuoteState state,
        ScreenerIndicatorEngine engine,
        Func<ScreenerColumnSpec, IReadOnlyList<Bar>> barReader,
        IReadOnlyDictionary<string, decimal?>? computedColumnValues = null)
    {
        var columnValues = new Dictionary<string, decimal?>(StringComparer.Ordinal);
        var indicatorValues = new Dictionary<string, decimal?>(StringComparer.Ordinal);

        // If two columns share an id, the later column overwrites the earlier one's value.
        foreach (var column in columns)
        {
            var value = column.Kind switch
            {
                ScreenerColumnKind.Quote => column.QuoteField is { } field ? state.GetField(field) : null,
                ScreenerColumnKind.Indicator => engine.TryGetValue(column.Id, barReader(column)),
                ScreenerColumnKind.Sparkline => null,
                ScreenerColumnKind.Computed => computedColumnValues is not null
                    && computedColumnValues.TryGetValue(column.Id, out var computed)
                        ? computed
                        : null,
                _ => null
            };

            columnValues[column.Id] = value;

            // A built-in indicator column takes precedence, and continue skips the plugin lookup
            // for it.
            if (column.Kind == ScreenerColumnKind.Indicator && engine.GetColumn(column.Id) is { } indicatorColumn)
            {
                indicatorValues[BuildIndicatorValueKey(indicatorColumn.IndicatorKey, column.OutputKey)] = value;
                continue;
            }

            if (column.Kind == ScreenerColumnKind.Indicator && engine.GetPluginColumn(column.Id) is { } pluginColumn)
            {
                indicatorValues[BuildIndicatorValueKey(pluginColumn.PluginKey, column.OutputKey)] = value;
            }
        }

        return new RowValues(columnValues, indicatorValues);
    }

    private static string BuildIndicatorValueKey(
        string indicatorType,
        IReadOnlyDictionary<string, double>? parameters,
        string outputKey)
    {
        return BuildIndicatorValueKey(ScreenerIndicatorEngine.BuildPluginKey(indicatorType, parameters), outputKey);
    }

    private static string BuildIndicatorValueKey(string indicatorKey, string outputKey)
    {
        // A null output key becomes empty, and the rest is trimmed and lowercased, so " Signal "
        // matches "signal".
        var normalizedOutput = (outputKey ?? string.Empty).Trim().ToLowerInvariant();
        return indicatorKey + StringTable.GetText204() + normalizedOutput;
    }
}
