/*
 * Loads bar history into a screener row and recomputes its cells from it. ApplyBars seeds the
 * row's engine, quote and sparkline buffers from a full bar list, while ApplyBarsForTimeframe
 * swaps in bars for a displayed timeframe. Both end in RefreshRows, which builds each cell through
 * BuildCell and sets the row's current and previous values. RefreshRows then applies flash and
 * conditional colours, publishes changed cells to cellValues, and evaluates criteria and alerts.
 * Warm-up status is taken from IsWarmupPending before and during the refresh.
 */
using WELVORO.Core.Models;
using WELVORO.Screener.Models;
using App.ScreenerRows;
using App.Text;

namespace WELVORO.Screener;

public sealed partial class ScreenerSession
{
    /// <summary>
    /// An empty list clears HasData and LastReceivedUtc but still runs a refresh, so the cells are
    /// rebuilt from whatever the engine and quote already hold.
    /// </summary>
    private void ApplyBars(ScreenerRowState state, IReadOnlyList<Bar> bars)
    {
        if (bars.Count > 0)
        {
            state.Engine.Seed(bars);
            state.Quote.Seed(bars);
            // Keeps only the newest RetainedBarCapacity bars; e.g. 500 bars with capacity 200
            // gives start 300, so bars 300 to 499 are added.
            int start = Math.Max(0, bars.Count - state.RetainedBarCapacity);
            for (int index = start; index < bars.Count; index++) state.AddPrimaryBar(bars[index]);
            foreach (ScreenerColumnSpec spec in columnSpecs)
            {
                if (spec.Kind != ScreenerColumnKind.Sparkline) continue;
                // For WS-market rows, sparklines are filled by UpdateSparkline instead of
                // replaying bar values into the buffer.
                if (state.Symbol.Market == Market.WS)
                {
                    UpdateSparkline(state, spec, true);
                    continue;
                }
                ScreenerSparklineBuffer buffer = state.Sparklines[spec.Id];
                // Replays only the bars the buffer can hold; e.g. 500 bars and capacity 60 gives
                // firstWarmBar 440. Bars with no extractable value are skipped, so fewer points
                // may be added.
                int firstWarmBar = Math.Max(0, bars.Count - buffer.Capacity);
                for (int index = firstWarmBar; index < bars.Count; index++)
                {
                    double? warmthProbe = ExtractBarValue(state, spec, bars[index]);
                    if (!warmthProbe.HasValue) continue;
                    buffer.Add(warmthProbe.Value);
                }
                // Records the timeframe bucket of the last bar, truncated to the sparkline's
                // resolved timeframe.
                if (bars.Count > 0) state.SparklineBuckets[spec.Id] = TruncateToTimeframe(bars[^1].Timestamp, ResolveSparklineTimeframe(spec, state.EffectiveTimeframe));
            }
            state.HasData = true;
            state.LastReceivedUtc = clock();
        }
        else
        {
            state.HasData = false;
            state.LastReceivedUtc = null;
        }
        state.WarmingUp = !IsWarmupPending(state);
        // Runs with sparklines marked as seeded and alerts disabled, so loading history does not
        // itself raise alerts.
        RefreshRows(state, true, false, SparklineAdvance.None, false);
    }
    private void ApplyBarsForTimeframe(ScreenerRowState state, Timeframe displayedTimeframe, IReadOnlyList<Bar> displayedBars)
    {
        // The loaded timeframe is taken from the first bar when bars exist, and otherwise falls
        // back to the displayed timeframe.
        Timeframe loadedTimeframe = displayedBars.Count > 0 ? displayedBars[0].Timeframe : displayedTimeframe;
        state.ReplaceBars(displayedTimeframe, loadedTimeframe, displayedBars);
        state.SyncAdditionalFormingBar(displayedTimeframe);
        // WS-market rows request a sparkline reset so their sparklines are rebuilt for the new
        // timeframe.
        RefreshRows(state, true, false, state.Symbol.Market == Market.WS ? SparklineAdvance.Reset : SparklineAdvance.None, false);
    }

    private void RefreshRows(ScreenerRowState state, bool sparklinesSeeded = false, bool allowAlerts = true, SparklineAdvance sparklineAdvance = SparklineAdvance.None, bool quoteFieldsOnly = false)
    {
        state.WarmingUp = !IsWarmupPending(state);
        // Non-computed columns are built first so their raw values are in currentValues before
        // computed columns read them.
        List<(ScreenerColumnSpec Column, ScreenerCellValue Value)> calculated = new(columnSpecs.Count);
        Dictionary<string, decimal?> currentValues = new(StringComparer.Ordinal);
        foreach (ScreenerColumnSpec spec in columnSpecs.Where(c => c.Kind != ScreenerColumnKind.Computed))
        {
            ScreenerCellValue? value = BuildCell(state, spec, sparklinesSeeded, sparklineAdvance, currentValues);
            if (value is null) continue;
            calculated.Add((spec, value));
            currentValues[spec.Id] = value.Raw.HasValue ? (decimal)value.Raw.Value : null;
        }
        foreach (ScreenerColumnSpec spec in columnSpecs.Where(c => c.Kind == ScreenerColumnKind.Computed))
        {
            ScreenerCellValue? value = BuildCell(state, spec, sparklinesSeeded, sparklineAdvance, currentValues);
            if (value is null) continue;
            calculated.Add((spec, value));
            currentValues[spec.Id] = value.Raw.HasValue ? (decimal)value.Raw.Value : null;
        }

        // Previous must be captured before Current is replaced, because formatting, criteria and
        // alerts compare the new row against it.
        state.Previous = state.Current;
        RowValues resolvedRow = RowValues.Build(columnSpecs, state.Quote, state.Engine, state.GetColumnBars, currentValues);
        state.Current = resolvedRow;
        string? rowColor = conditionalFormatter.HasRules ? conditionalFormatter.ResolveRowColor(resolvedRow, state.Previous) : null;
        foreach ((ScreenerColumnSpec spec, ScreenerCellValue value) in calculated)
        {
            // A cell seen for the first time has no previous value; GetFlashDirection is told so
            // through found.
            bool found = state.Cells.TryGetValue(spec.Id, out ScreenerCellValue? previous);
            ScreenerFlashDirection flash = GetFlashDirection(previous, value, found);
            ScreenerCellValue updated = value with
            {
                Flash = flash,
                FormatColor = conditionalFormatter.HasRules ? conditionalFormatter.ResolveCellColor(spec.Id, resolvedRow, state.Previous) ?? rowColor : null
            };
            state.Cells[spec.Id] = updated;
            // Only new or changed cells are written to cellValues, so unchanged cells keep their
            // cached entry.
            if (!found || HasCellChanged(previous, updated))
            {
                (string RowId, string ColumnId) key = (state.Spec.RowId, spec.Id);
                cellValues[key] = ApplySparklineCache(key, spec, updated);
            }
        }

        state.Passed = ScreenerCriteriaEvaluator.EvaluateCriteria(criteria, resolvedRow, state.Previous);
        IReadOnlyList<ScreenerAlertEvent> evaluatedAlerts = AlertEngine.EvaluateInternal(state.Spec.RowId, resolvedRow, state.Previous, state.LastBarTime, allowAlerts, quoteFieldsOnly);
        // Alerts accumulate in PendingAlerts until something else drains them.
        if (evaluatedAlerts.Count > 0) PendingAlerts.AddRange(evaluatedAlerts);
    }

    private ScreenerCellValue? BuildCell(ScreenerRowState state, ScreenerColumnSpec spec, bool sparklinesSeeded, SparklineAdvance sparklineAdvance, IReadOnlyDictionary<string, decimal?>? currentValues = null)
    {
        decimal? raw;
        switch (spec.Kind)
        {
            case ScreenerColumnKind.Quote:
                if (spec.QuoteField.GetValueOrDefault() == ScreenerQuoteField.Time) return BuildTimestampCell(state, spec);
                raw = spec.QuoteField is { } field ? state.Quote.GetField(field) : null;
                return BuildNumericCell(state, spec, raw);
            // This guarded case is matched before the general Computed case. If TryComputeValue
            // fails or currentValues is null, control falls to the engine-based Indicator/Computed
            // case.
            case ScreenerColumnKind.Computed when currentValues is not null && ComputedColumnEvaluator.TryComputeValue(spec, currentValues, out decimal? computed):
                ScreenerCellValue cell = BuildNumericCell(state, spec, computed);
                // For the indicator type named by text 9, the computed value's sign picks the
                // text: positive gives text 30, negative gives text 29, and zero gives text 28.
                if (string.Equals(spec.IndicatorType, StringTable.GetText9(), StringComparison.OrdinalIgnoreCase) && computed.HasValue)
                {
                    decimal signal = computed.Value;
                    cell = cell with { Text = signal > decimal.Zero ? StringTable.GetText30() : signal < decimal.Zero ? StringTable.GetText29() : StringTable.GetText28() };
                }
                return cell;
            case ScreenerColumnKind.Indicator:
            case ScreenerColumnKind.Computed:
                IReadOnlyList<Bar> bars = state.GetColumnBars(spec);
                raw = state.Engine.TryGetValue(spec.Id, bars);
                return BuildNumericCell(state, spec, raw);
            case ScreenerColumnKind.Sparkline:
                ScreenerSparklineBuffer sparkline = state.Sparklines[spec.Id];
                bool append = false;
                // On WS-market rows, any requested advance goes through UpdateSparkline. An append
                // bumps the sequence and, if the cell was already published, marks the column in
                // MassiveSparklineResets.
                if (state.Symbol.Market == Market.WS && sparklineAdvance != SparklineAdvance.None)
                {
                    append = UpdateSparkline(state, spec, sparklineAdvance == SparklineAdvance.Append);
                    if (append)
                    {
                        state.SparklineSequences[spec.Id]++;
                        if (cellValues.ContainsKey((state.Spec.RowId, spec.Id))) state.MassiveSparklineResets.Add(spec.Id);
                    }
                }
                else if (!sparklinesSeeded && sparklineAdvance != SparklineAdvance.None)
                {
                    double? quoteValue = ExtractQuoteValue(state, spec, true);
                    if (quoteValue.HasValue)
                    {
                        AdvanceOutcome outcome = AdvanceSparkline(state, spec, sparkline, quoteValue.Value, sparklineAdvance, null);
                        append = outcome.Appended;
                        if (append) state.SparklineSequences[spec.Id] = state.SparklineSequences.GetValueOrDefault(spec.Id) + 1;
                    }
                }
                // The cell carries the buffer's last point as both its raw value and its sparkline
                // point.
                return new ScreenerCellValue
                {
                    RowId = state.Spec.RowId,
                    ColumnId = spec.Id,
                    Raw = sparkline.Last,
                    SparklinePoint = sparkline.Last,
                    SparklineAppend = append,
                    SparklineSequence = state.SparklineSequences.GetValueOrDefault(spec.Id),
                };
            case ScreenerColumnKind.Label:
                return new ScreenerCellValue { RowId = state.Spec.RowId, ColumnId = spec.Id, Text = state.Spec.Symbol };
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns true only when every indicator or computed column reports ready for its bars, and
    /// also when there are no such columns. It returns false at the first column that is not ready,
    /// which leaves the row's WarmingUp set to true.
    /// </summary>
    private bool IsWarmupPending(ScreenerRowState state)
    {
        foreach (ScreenerColumnSpec spec in columnSpecs.Where(c => c.Kind is ScreenerColumnKind.Indicator or ScreenerColumnKind.Computed))
        {
            if (!state.Engine.IsReady(spec.Id, state.GetColumnBars(spec))) return false;
        }
        return true;
    }
}
