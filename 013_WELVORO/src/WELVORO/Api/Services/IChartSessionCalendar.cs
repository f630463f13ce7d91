namespace WELVORO.Api.Services;

/// <summary>The trading sessions of a chart's market: when the daily bar that holds a moment opens and when it is complete.</summary>
public interface IChartSessionCalendar
{
    DateTime GetDailyBarOpenUtc(DateTime timestampUtc);

    DateTime GetDailyBarCompletionUtc(DateTime timestampUtc);
}
