using WELVORO.Algorithms;

namespace Validation;

/// <summary>
/// The bars a chart's indicators run over: the display bars in time order, for each the source bars
/// that complete before it, and the session calendar the plug-ins see.
/// </summary>
public sealed record IndicatorBarEvaluation(
    IReadOnlyList<PluginIndicatorBar> DisplayBars,
    IReadOnlyList<IReadOnlyList<PluginIndicatorBar>> SourceBarsByDisplayBar,
    IPluginIndicatorSessionCalendar Calendar);
