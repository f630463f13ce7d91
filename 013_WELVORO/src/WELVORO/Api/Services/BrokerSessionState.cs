using Microsoft.Extensions.Logging;
using WELVORO.Algorithms;
using WELVORO.Api.Services;

namespace Analytics.Series;

/// <summary>
/// The live service's chart gateway: the plug-in loader and log it works with, and the session
/// rules it shares with the bar windows (whether trading time lies between two moments, which
/// chart indicators a strategy shows).
/// </summary>
public sealed class BrokerSessionState(PluginAlgorithmLoader pluginLoader, ILogger<BrokerSessionState> logger)
{
    public PluginAlgorithmLoader PluginLoader { get; } = pluginLoader;

    public ILogger<BrokerSessionState> Logger { get; } = logger;

    /// <summary>A span of a bar window's bars by source (BarWindow); nothing reads into it.</summary>
    public sealed record SourceRange;

    /// <summary>
    /// Whether any minute after fromUtc and up to toUtc lies inside one of the calendar's trading
    /// sessions: a minute is inside when its daily bar has opened and is not yet complete.
    /// </summary>
    public static bool HasSessionTimeBetween(IChartSessionCalendar calendar, DateTime fromUtc, DateTime toUtc)
    {
        for (var minute = fromUtc.AddMinutes(1); minute <= toUtc; minute = minute.AddMinutes(1))
        {
            var open = calendar.GetDailyBarOpenUtc(minute);
            if (open <= minute && minute < calendar.GetDailyBarCompletionUtc(minute))
                return true;
            // Outside a session the next open comes no earlier than the bar's open, so skip to it.
            if (open > minute)
                minute = open.AddMinutes(-1);
        }

        return false;
    }

    /// <summary>
    /// The strategy's chart indicators for the session's parameters: the strategy reads its
    /// parameters when it starts, so its definitions already hold them.
    /// </summary>
    public static IReadOnlyList<ChartIndicatorDefinition> ResolveChartIndicators(
        IEnumerable<ChartIndicatorDefinition> indicators,
        IReadOnlyDictionary<string, object>? parameters)
        => indicators.ToList();

    /// <summary>
    /// The chart indicator series of a live session's snapshot: a
    /// live session declares no chart indicators in this build, so none is built.
    /// </summary>
    internal ChartIndicatorBuildResult a(LiveTradingService.ChartContext context, List<WELVORO.Api.Models.BarDto> bars)
        => ChartIndicatorBuildResult.Empty;
}
