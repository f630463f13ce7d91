/*
 * A market event carrying forecast statistics for a named item: the number of forecasts, their
 * standard deviation, high, low, mean and median, whether the event is periodic, and an advance
 * date.
 */
namespace welvoro.model.api.com.financial.marketdata.marketevent
{
    public interface ICompanyForecastEvent : AMMarketEvent
    {
        string EventName { get; }
        int NumForecast { get; }
        double StdForecast { get; }
        double HighForecast { get; }
        double LowForecast { get; }
        double MeanForecast { get; }
        double MedianForecast { get; }
        bool IsPeriodic { get; }
        long AdvanceDate { get; }
    }
}
