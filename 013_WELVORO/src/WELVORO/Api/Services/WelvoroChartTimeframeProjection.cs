using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

/// <summary>A candidate's chart timeline: its instruments and, once resolved, the timeframe the chart shows.</summary>
public sealed record WelvoroChartTimeline(IReadOnlyList<WelvoroChartTimelineInstrument> Instruments, string? Resolution);

/// <summary>An instrument of a chart timeline: its key, its id, its symbol and the finest resolution its data is stored at.</summary>
public sealed record WelvoroChartTimelineInstrument(string InstrumentKey, string InstrumentId, string? Symbol, string DataResolution);

/// <summary>The timeframe a candidate chart is shown at.</summary>
public static class WelvoroChartTimeframeProjection
{
    /// <summary>
    /// The timeline of one instrument (the keyed one, or the first without a key) at the asked
    /// resolution: blank keeps the instrument's data resolution; an unreadable one, or one finer
    /// than the data, is refused under the label.
    /// </summary>
    public static WelvoroChartTimeline ResolveForInstrument(string? resolution, WelvoroChartTimeline timeline, string? instrumentKey, string label)
    {
        var instrument = string.IsNullOrWhiteSpace(instrumentKey)
            ? timeline.Instruments.FirstOrDefault() ?? throw new ArgumentException("The chart timeline holds no instrument.", nameof(timeline))
            : timeline.Instruments.SingleOrDefault(item => string.Equals(item.InstrumentKey, instrumentKey.Trim(), StringComparison.Ordinal))
                ?? throw new ArgumentException("Instrument '" + instrumentKey + "' is not in the chart timeline.", nameof(instrumentKey));
        var data = Timeframe.Parse(instrument.DataResolution);
        if (string.IsNullOrWhiteSpace(resolution))
            return new WelvoroChartTimeline([instrument], data.ToString());
        Timeframe shown;
        try
        {
            shown = Timeframe.Parse(resolution.Trim());
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            throw new ArgumentException(label + " '" + resolution + "' is invalid.", nameof(resolution), ex);
        }
        if (shown < data)
            throw new ArgumentException(label + " '" + resolution + "' is finer than the instrument's data resolution " + data + ".", nameof(resolution));
        return new WelvoroChartTimeline([instrument], shown.ToString());
    }
}
