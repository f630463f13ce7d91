/*
 * Turns one trading system's past setups into examples. The system is found by id or alias, and
 * its setup detector runs once over the default symbol and timeframe with the default parameters.
 * The detector's rows that carry an outcome column are mapped by ToExample, sorted newest first
 * and cut to the limit. The response holds only these examples and their counts; bars and
 * indicators stay empty.
 */
using System.Globalization;
using WELVORO.Api.Models;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The historical examples of one trading system (GetTradingSystemExamples): the system's setup
/// detector is run over its default symbol and
/// timeframe, and each detection whose row reports an outcome becomes an example, newest first.
/// </summary>
public sealed partial class TradingSystemsService
{
    /// <summary>The column of a detection row that holds its signal time.</summary>
    private const string SignalDateTimeUtcColumn = "datetime_utc";

    /// <summary>
    /// Throws ArgumentException for a blank id and ArgumentOutOfRangeException for a limit of zero
    /// or less. Throws KeyNotFoundException for an unknown system, and ArgumentException when the
    /// system offers no historical examples.
    /// </summary>
    public async Task<TradingSystemExamplesResponse> GetExamplesAsync(string id, string name, string mode, int limit, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        // The id is trimmed and compared without case against each system's Id, then its aliases.
        // The first system in load order that matches is used.
        var definition = _loadGuideSystems()
            .Select(ToDefinition)
            .FirstOrDefault(system => string.Equals(system.Id, id.Trim(), StringComparison.OrdinalIgnoreCase)
                || system.Aliases.Contains(id.Trim(), StringComparer.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"Trading system '{id}' was not found.");
        if (!definition.SupportsHistoricalExamples)
            throw new ArgumentException($"Trading system '{definition.Id}' offers no historical examples.");

        var timeframe = Timeframe.Parse(definition.DefaultTimeframe);
        // A case-insensitive copy, so what later steps put in it leaves the definition's own
        // defaults untouched. The same dictionary is returned as Parameters.
        var parameters = new Dictionary<string, string>(definition.DefaultParameters, StringComparer.OrdinalIgnoreCase);
        ApplyDerivedSessionParameters(definition, definition.DefaultSymbol, parameters);
        var detector = ResolveSetupDetector(definition, timeframe, parameters, _timeframeCatalog());
        var detections = await _createchartTemplateRunner(
            new IndicatorRequest(detector, definition.DefaultSymbol, definition.DefaultTimeframe, parameters), cancellationToken).ConfigureAwait(false);

        // A row counts as an outcome when any of its keys is an outcome column, whatever that
        // column's value is.
        var outcomes = detections.Rows.Where(row => row.Keys.Any(OutcomeHistoryColumns.Contains)).ToList();
        // Sorting comes before Take, so a limit of 5 over 12 outcome rows keeps the 5 latest
        // signals. Rows without a readable time sort last.
        var examples = outcomes
            .Select(row => ToExample(definition, row))
            .OrderByDescending(example => example.SignalTimeUtc)
            .Take(limit)
            .ToList();
        // A missing or non-integer session value counts as 0 sessions; "3" gives 3.
        parameters.TryGetValue(DetectionParameters.SessionCandidate, out var session);
        var sessionCount = int.TryParse(session, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sessions) ? sessions : 0;

        // Examples are newest first, so the chart runs from the last (oldest) example's time to
        // the first one's. With no examples both ends are null.
        return new TradingSystemExamplesResponse
        {
            Instrument = definition.DefaultSymbol,
            Timeframe = definition.DefaultTimeframe,
            SystemKey = definition.Id,
            SystemName = definition.Name,
            Summary = BuildHistoricalExampleDetail(definition, definition.DefaultSymbol, sessionCount, detections.Rows.Count, outcomes.Count, examples.Count, completed: true),
            IntentSummary = definition.Summary,
            DataSource = TradingSystemExamplesResponse.CTraderDataSource,
            ModeKey = mode ?? string.Empty,
            ModeLabel = mode ?? string.Empty,
            ModeSummary = definition.Explanation,
            RequestedVariationKey = name ?? string.Empty,
            Parameters = parameters,
            Bars = [],
            UiIndicators = [],
            ChartIndicators = [],
            StrategyExamples = examples,
            BarCount = 0,
            ChartStartUtc = examples.Count == 0 ? null : examples[^1].SignalTimeUtc,
            ChartEndUtc = examples.Count == 0 ? null : examples[0].SignalTimeUtc,
            ChartValueAreaVisible = false,
            VolumeProfileVisible = false,
            DesktopSelectionStart = 0,
            DesktopSelectionCount = examples.Count,
        };
    }

    /// <summary>One detection row as an example: its side from direction or buy_not_sell, its levels from the level columns.</summary>
    private static TradingSystemHistoricalExampleDto ToExample(TradingSystemDefinition definition, IReadOnlyDictionary<string, string> row)
    {
        // Null when the column is absent or is not an invariant-culture number; "1,234.5" reads as
        // 1234.5.
        decimal? Level(string column) =>
            row.TryGetValue(column, out var text) && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;
        // A direction column decides alone: text starting with b in any case, such as "Buy", or
        // exactly "1" means buy, and anything else means sell. Without it, buy_not_sell of "1" or
        // "true" in any case means buy. With neither column the side is Sell.
        var buy = row.TryGetValue(DetectionHistoryColumns.Direction, out var direction)
            ? direction.Trim().StartsWith("b", StringComparison.OrdinalIgnoreCase) || direction.Trim() == "1"
            : row.TryGetValue(DetectionHistoryColumns.BuyNotSell, out var buyNotSell) && (buyNotSell == "1" || bool.TryParse(buyNotSell, out var isBuy) && isBuy);
        // The time is read as UTC. An absent or unreadable time becomes DateTime's default, which
        // gives the id the stamp 00010101000000.
        var signalTime = row.TryGetValue(SignalDateTimeUtcColumn, out var time)
            && DateTime.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : default;
        // Each outcome column the row has is listed as key=value.
        var reasons = row.Where(pair => OutcomeHistoryColumns.Contains(pair.Key)).Select(pair => pair.Key + "=" + pair.Value).ToList();
        return new TradingSystemHistoricalExampleDto
        {
            Id = definition.Id + "-" + signalTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
            Title = definition.SetupType,
            Summary = definition.Summary,
            Side = buy ? "Buy" : "Sell",
            SignalTimeUtc = signalTime,
            Stage = 1m,
            Reasons = reasons,
            ReasonDetails = [],
            Entry = Level(DetectionHistoryColumns.EntryLevel),
            StopLoss = Level(DetectionHistoryColumns.StopLevel),
            Target1 = Level(DetectionHistoryColumns.TargetLevel),
            Target2 = null,
            OverlayLevels = new Dictionary<string, decimal>(),
        };
    }
}
