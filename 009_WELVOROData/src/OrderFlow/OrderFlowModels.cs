/*
 * Holds the settings and per-bar data for order-flow bars. The options say how bars are cut and
 * how prices are grouped into levels. Each bar keeps OHLC, volume and delta totals, plus per-price
 * cells with bid and ask volume. CellPrice maps a raw price onto a level of the grid set by
 * TickSize and TicksPerLevel.
 */
using WELVORO.Core.MarketData;

namespace WELVORO.Data.OrderFlow;

public sealed record OrderFlowBarOptions
{
    public OrderFlowBarType BarType { get; init; }

    public Func<DateTime, DateTime>? BarOpenUtc { get; init; }

    public Func<DateTime, DateTime>? BarEndUtc { get; init; }

    public required IOrderFlowSessionCalendar Calendar { get; init; }

    public decimal? TickSize { get; init; }

    public int TicksPerLevel { get; init; } = 1;

    public decimal SizeFilter { get; init; }

    public OrderFlowDeltaType DeltaType { get; init; }

    public decimal TrendDelta { get; init; } = 4000m;

    public decimal ReversalDelta { get; init; } = 2000m;

    public OrderFlowVwapReset VwapReset { get; init; }

    public DateTime EmitFromUtc { get; init; } = DateTime.MinValue;

    public int MaxCellsPerBar { get; init; } = 10_000;

    public decimal CellPrice(decimal price)
    {
        var normalized = MarketDepthPrice.Normalize(price);
        // A null, zero or negative TickSize turns grouping off, so the price is only normalized.
        if (TickSize is not > 0m)
        {
            return normalized;
        }

        // A TicksPerLevel of zero or less counts as one tick. For example, with TickSize 0.25 and
        // TicksPerLevel 4 the level is 1.00, so 101.70 floors to 101.00. Negative prices floor
        // downward.
        var aggregated = TickSize.Value * Math.Max(1, TicksPerLevel);
        return MarketDepthPrice.Normalize(Math.Floor(normalized / aggregated) * aggregated);
    }
}

public sealed class OrderFlowCell
{
    public required decimal Price { get; init; }
    public decimal BidVolume { get; set; }
    public decimal AskVolume { get; set; }
    public long Trades { get; set; }
}

public sealed class OrderFlowBar
{
    public required DateTime Time { get; init; }
    public DateTime EndTime { get; set; }
    public required DateOnly TradingDate { get; init; }
    public decimal Open { get; set; }
    public decimal High { get; set; }
    public decimal Low { get; set; }
    public decimal Close { get; set; }
    public decimal Volume { get; set; }
    public decimal BuyVolume { get; set; }
    public decimal SellVolume { get; set; }
    /// <summary>
    /// Delta is derived from the two volume sides and is never stored, so it cannot drift from
    /// them.
    /// </summary>
    public decimal Delta => BuyVolume - SellVolume;
    public decimal MaxDelta { get; set; }
    public decimal MinDelta { get; set; }
    public decimal DeltaSinceHigh { get; set; }
    public decimal DeltaSinceLow { get; set; }
    public decimal CumulativeDeltaOpen { get; set; }
    public decimal CumulativeDeltaHigh { get; set; }
    public decimal CumulativeDeltaLow { get; set; }
    public decimal CumulativeDeltaClose { get; set; }
    public long Trades { get; set; }
    public decimal SumPriceVolume { get; set; }
    public decimal SumPrice2Volume { get; set; }
    public decimal? SessionVwap { get; set; }
    public double? SessionVwapStdDev { get; set; }
    /// <summary>
    /// Keyed by price, so iterating it runs from the lowest price to the highest.
    /// </summary>
    public SortedDictionary<decimal, OrderFlowCell> Cells { get; } = [];
}
