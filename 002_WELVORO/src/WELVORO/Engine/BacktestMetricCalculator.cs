using WELVORO.Core.Models;

namespace WELVORO.Engine;

/// <summary>
/// Computes backtest performance metrics that are independent of simulation state.
/// </summary>
public static class BacktestMetricCalculator
{
    /// <summary>Sums each trade profit by its time weight within the configured performance period.</summary>
    public static decimal CalculateTimeWeightedTradeProfit(
        IEnumerable<TimeWeightedTradeProfitPoint> trades,
        DateTime startDate,
        DateTime endDate)
    {
        // An empty sequence gives 0; only a null sequence throws.
        ArgumentNullException.ThrowIfNull(trades);

        var total = 0m;

        foreach (var trade in trades)
        {
            total += trade.NetProfit * CalculateTradeTimeWeight(trade.TradeTime, startDate, endDate);
        }

        return total;
    }

    /// <summary>Sums immutable closed trade records by their time weight within the configured performance period.</summary>
    public static decimal CalculateTimeWeightedTradeProfit(IEnumerable<Trade> trades, DateTime startDate, DateTime endDate)
    {
        ArgumentNullException.ThrowIfNull(trades);

        var total = 0m;

        foreach (var trade in trades)
        {
            if (trade.IsOpen)
            {
                continue;
            }

            // Weighted by entry time, not exit time; a closed trade without a profit counts as
            // zero.
            total += trade.NetProfit.GetValueOrDefault() * CalculateTradeTimeWeight(trade.EntryTime, startDate, endDate);
        }

        return total;
    }

    /// <summary>Calculates the 1.0 to 2.0 weight for a trade timestamp within the closed backtest period.</summary>
    public static decimal CalculateTradeTimeWeight(DateTime tradeTime, DateTime startDate, DateTime endDate)
    {
        var weightSpan = endDate.Ticks - startDate.Ticks;
        // A zero or reversed period gives every trade weight 1 and avoids dividing by zero.
        if (weightSpan <= 0)
        {
            return 1m;
        }

        // With a 100-tick period, a trade 25 ticks in weighs 1.25; trades before the start or
        // after the end clamp to 1.0 and 2.0.
        var normalizedTime = decimal.Clamp(
            (tradeTime.Ticks - startDate.Ticks) / (decimal)weightSpan,
            0m,
            1m);

        return 1m + normalizedTime;
    }
}

/// <summary>Immutable source data for one backtest trade's time-weighted performance calculation.</summary>
public readonly record struct TimeWeightedTradeProfitPoint(DateTime TradeTime, decimal NetProfit)
{
    /// <summary>A closed trade's net profit, in the reporting currency when it has one, at its entry time.</summary>
    public static TimeWeightedTradeProfitPoint FromTrade(Trade trade) =>
        new(trade.EntryTime, trade.NetProfitReportingCurrency ?? trade.NetProfit.GetValueOrDefault());
}
