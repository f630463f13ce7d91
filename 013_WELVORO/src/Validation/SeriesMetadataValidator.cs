using WELVORO.Algorithms;
using WELVORO.Api.Models;

namespace Validation;

/// <summary>Runs a chart-indicator plug-in over a chart's bars and maps its samples to a series.</summary>
public static class SeriesMetadataValidator
{
    /// <summary>
    /// One point per display bar with a value; extra values go under their keys. Null when the
    /// stream gave no value at all.
    /// </summary>
    public static ChartIndicatorSeriesDto? MapActivity(IChartIndicatorPlugin plugin, ChartIndicatorDefinition definition, IndicatorBarEvaluation evaluation)
    {
        var stream = plugin.CreateStream(definition, evaluation.Calendar);
        var points = new List<ChartIndicatorPointDto>();
        var extraValues = new Dictionary<string, List<ChartIndicatorPointDto>>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < evaluation.DisplayBars.Count; index++)
        {
            foreach (var sourceBar in evaluation.SourceBarsByDisplayBar[index])
                stream.OnSourceBar(sourceBar);
            var displayBar = evaluation.DisplayBars[index];
            var sample = stream.OnDisplayBar(displayBar);
            if (sample.Value is { } value)
                points.Add(new ChartIndicatorPointDto { Timestamp = displayBar.Timestamp, Value = value, DisplayBarIndex = index });
            foreach (var (key, extra) in sample.ExtraValues)
            {
                if (!extraValues.TryGetValue(key, out var extraPoints))
                    extraValues[key] = extraPoints = [];
                extraPoints.Add(new ChartIndicatorPointDto { Timestamp = displayBar.Timestamp, Value = extra, DisplayBarIndex = index });
            }
        }
        if (points.Count == 0 && extraValues.Count == 0)
            return null;

        var metadata = stream.Metadata;
        return new ChartIndicatorSeriesDto
        {
            Label = metadata.ValueLabel ?? definition.Id,
            FullInstrumentIdentifier = definition.InstrumentId,
            IndicatorId = definition.Id,
            Points = points,
            Timestamps = extraValues,
        };
    }
}
