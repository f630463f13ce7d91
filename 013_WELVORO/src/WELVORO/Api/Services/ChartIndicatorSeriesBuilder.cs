/*
 * Turns source and display bars into chart indicator series by evaluating the bars once and
 * mapping each computed indicator definition through its resolved plugin activity. The evaluation
 * is shared by every definition in a call. Build is strict: a duplicate id or a missing activity
 * handler throws. BuildAvailable keeps going and collects duplicate, unresolved and recoverable
 * failures as unavailable entries, next to the series that did map. Definitions whose IsComputed
 * is false are ignored by both paths.
 */
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using Validation;

namespace WELVORO.Api.Services;

public static partial class ChartIndicatorSeriesBuilder
{
    internal const string NoStoredValuesMessage = "This result has no stored values for this indicator.";
    internal const string ChartTypeMismatchMessage = "Indicator values are stored for the chart type this backtest ran with.";

    public static List<ChartIndicatorSeriesDto> Build(
        IEnumerable<ChartIndicatorDefinition> indicators,
        IReadOnlyList<Bar> sourceBars,
        IReadOnlyList<BarDto> displayBars,
        IChartSessionCalendar? sessionCalendar = null,
        PluginAlgorithmLoader? pluginLoader = null)
    {
        // Returns before evaluation, so no duplicate check or plugin resolution runs when there
        // are no display bars.
        if (displayBars.Count == 0) return [];

        var evaluation = BuildBarEvaluation(sourceBars, displayBars, sessionCalendar, pluginLoader, CancellationToken.None);
        var series = new List<ChartIndicatorSeriesDto>();
        var requested = indicators.Where(i => i.IsComputed).ToList();

        // Ids are compared ordinally, so "A" and "a" are distinct. Only the first duplicated id
        // found is named in the exception.
        var duplicateId = requested
            .GroupBy(i => i.Id, StringComparer.Ordinal)
            .FirstOrDefault(g => g.Count() > 1)?.Key;
        if (duplicateId is not null)
            throw new InvalidDataException($"Duplicate computed chart indicator id: {duplicateId}.");

        foreach (var definition in requested)
        {
            var algorithm = PluginResolver.ResolveChartIndicatorActivity(definition, pluginLoader);
            if (algorithm is null)
                throw new InvalidOperationException(
                    $"Indicator activity '{definition.Id}' has no activity handler for '{definition.GetResolvedType()}'.");
            var dto = SeriesMetadataValidator.MapActivity(algorithm, definition, evaluation);
            // MapActivity may return null; that indicator is dropped silently rather than
            // reported.
            if (dto is not null) series.Add(dto);
        }
        return series;
    }

    public static ChartIndicatorBuildResult BuildAvailable(
        IEnumerable<ChartIndicatorDefinition> indicators,
        IReadOnlyList<Bar> sourceBars,
        IReadOnlyList<BarDto> displayBars,
        IChartSessionCalendar? sessionCalendar = null,
        PluginAlgorithmLoader? pluginLoader = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(indicators);
        // The null check on indicators runs before this early return, so a null list throws even
        // with no bars.
        if (displayBars.Count == 0) return ChartIndicatorBuildResult.Empty;

        var evaluation = BuildBarEvaluation(
            sourceBars, displayBars, sessionCalendar, pluginLoader, cancellationToken);
        var series = new List<ChartIndicatorSeriesDto>();
        var unavailable = new List<UnavailableChartIndicatorDto>();

        // All resolution happens inside ResolveCandidates before this loop. The token is only
        // checked per candidate before mapping.
        foreach (var candidate in ResolveCandidates(indicators, pluginLoader))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (candidate.Unavailable is not null)
            {
                unavailable.Add(candidate.Unavailable);
                continue;
            }
            // Only exceptions that IsRecoverable accepts become an unavailable entry; any
            // other exception still fails the whole build.
            try
            {
                var dto = SeriesMetadataValidator.MapActivity(
                    candidate.Resolved.Plugin!, candidate.Resolved.Definition, evaluation);
                if (dto is not null) series.Add(dto);
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                unavailable.Add(Unavailable(candidate.Resolved.Definition.Id, DescribeFailure(ex)));
            }
        }

        return new ChartIndicatorBuildResult(series, unavailable);
    }

    /// <summary>
    /// Pairs each computed definition, in request order, with either a resolved plugin or the
    /// reason it is unavailable.
    /// </summary>
    private static List<(ResolvedIndicator Resolved, UnavailableChartIndicatorDto? Unavailable)> ResolveCandidates(
        IEnumerable<ChartIndicatorDefinition> indicators,
        PluginAlgorithmLoader? pluginLoader)
    {
        var requested = indicators.Where(indicator => indicator.IsComputed).ToList();
        var duplicateIds = requested.GroupBy(indicator => indicator.Id, StringComparer.Ordinal)
            .Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet(StringComparer.Ordinal);
        var result = new List<(ResolvedIndicator, UnavailableChartIndicatorDto?)>(requested.Count);
        var reported = new HashSet<string>(StringComparer.Ordinal);

        foreach (var definition in requested)
        {
            // Every copy of a duplicated id is excluded. Only one entry is reported, at the first
            // occurrence: ids A, B, A give one unavailable A and a resolved B.
            if (duplicateIds.Contains(definition.Id))
            {
                if (reported.Add(definition.Id))
                    result.Add((new ResolvedIndicator(definition, null), Unavailable(definition.Id, BuildDuplicateIdReason(definition.Id))));
                continue;
            }
            try
            {
                var plugin = PluginResolver.ResolveChartIndicatorActivity(definition, pluginLoader);
                // A null resolution is reported as a missing handler. An exception is reported
                // only if IsRecoverable accepts it; otherwise it propagates.
                result.Add(plugin is null
                    ? (new ResolvedIndicator(definition, null), Unavailable(definition.Id, BuildActivityHandlerReason(definition)))
                    : (new ResolvedIndicator(definition, plugin), null));
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                result.Add((new ResolvedIndicator(definition, null), Unavailable(definition.Id, DescribeFailure(ex))));
            }
        }
        return result;
    }
}
