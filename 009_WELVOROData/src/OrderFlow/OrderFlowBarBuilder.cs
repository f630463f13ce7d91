/*
 * Aggregates a stream of trade prints into order-flow bars. Each call to Add does the following in
 * order: classifies the print's aggressor side, clamps its timestamp so time never runs backwards,
 * updates the per-trading-date cumulative delta and the period VWAP accumulators, then folds
 * price, volume, delta and per-price-level cells into the open bar. A bar closes when its time
 * window changes, when the trading date changes, when a delta threshold is crossed, or after every
 * print for tick bars. Closed bars stamped at or after EmitFromUtc are appended to Bars, and
 * Complete must be called after the last print to flush the open bar.
 */
using WELVORO.Core.MarketData;

namespace WELVORO.Data.OrderFlow;

public sealed class OrderFlowBarBuilder
{
    private readonly OrderFlowBarOptions options;
    private readonly List<OrderFlowBar> builtBars = [];
    private OrderFlowBar? current;
    private DateTime currentOpenUtc;
    /// <summary>
    /// Direction of the last delta bar closed by a threshold: 1 up, -1 down, 0 none yet on this
    /// trading date.
    /// </summary>
    private int deltaState;
    private DateOnly? vwapPeriod;
    private DateOnly? tradingDate;
    private DateOnly? cumulativeDeltaDate;
    private decimal cumulativeDelta;
    private decimal sessionVolumeWeightedPrice;
    private decimal sessionPriceSquaredVolume;
    private decimal sessionVolume;
    private decimal? previousPrice;
    private TradeAggressor inferredAggressor;
    /// <summary>
    /// Starts at the minimum value so the first print is never counted as out of order.
    /// </summary>
    private long lastTimestamp = long.MinValue;

    public OrderFlowBarBuilder(OrderFlowBarOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.BarType == OrderFlowBarType.Time && (options.BarOpenUtc is null || options.BarEndUtc is null))
            throw new ArgumentException("Time bars require both BarOpenUtc and BarEndUtc.", nameof(options));
        if (options.TicksPerLevel < 1)
            throw new ArgumentOutOfRangeException(nameof(options), "TicksPerLevel must be at least 1.");
        if (options.BarType == OrderFlowBarType.Delta
            && (options.TrendDelta <= 0m || options.ReversalDelta <= 0m))
            throw new ArgumentOutOfRangeException(nameof(options), "Delta bar thresholds must be greater than zero.");
        this.options = options;
    }

    public OrderFlowBarOptions Options => options;
    public IReadOnlyList<OrderFlowBar> Bars => builtBars;
    /// <summary>
    /// Counts the open bar only if it would survive EmitFromUtc when emitted.
    /// </summary>
    public int BarCount => builtBars.Count + (current is not null && current.Time >= options.EmitFromUtc ? 1 : 0);
    public long DroppedCells { get; private set; }
    public long OutOfOrderPrints { get; private set; }
    public long UnknownSidePrints { get; private set; }
    /// <summary>
    /// Largest scale seen on any print so far; it only grows.
    /// </summary>
    public long SizeScale { get; private set; } = 1;

    public OrderFlowClassifiedPrint Add(TradePrint print)
    {
        ArgumentNullException.ThrowIfNull(print);
        if (print.SizeScale <= 0)
            throw new InvalidDataException("Print size scale must be at least one.");
        SizeScale = Math.Max(SizeScale, print.SizeScale);

        long timestampMilliseconds = print.TimestampUnixMilliseconds;
        // Late prints are clamped to the last timestamp, not dropped, so they fall into the
        // current bar; prints stamped 1000 then 900 are both treated as 1000.
        if (timestampMilliseconds < lastTimestamp)
        {
            OutOfOrderPrints++;
            timestampMilliseconds = lastTimestamp;
        }
        lastTimestamp = timestampMilliseconds;

        var timestampOffset = DateTimeOffset.FromUnixTimeMilliseconds(timestampMilliseconds);
        var timestamp = timestampOffset.UtcDateTime;
        var price = MarketDepthPrice.Normalize(print.Price);
        decimal quantity = print.QuantitySize;
        var aggressor = ClassifyAggressor(print.Aggressor, price);
        // Filtered prints still move OHLC, volume, trade count and VWAP, but add no delta and no
        // cell.
        bool filtered = quantity < options.SizeFilter;
        var periodDate = options.Calendar.TradingDate(timestamp);

        if (aggressor == TradeAggressor.Unknown)
            UnknownSidePrints++;

        // Reset before EnsureBar so a bar opened on a new trading date records a
        // CumulativeDeltaOpen of zero.
        if (cumulativeDeltaDate != periodDate)
        {
            cumulativeDeltaDate = periodDate;
            cumulativeDelta = 0m;
        }

        var vwapPeriod = OrderFlowSessionCalendars.VwapPeriodKey(periodDate, options.VwapReset);

        if (vwapPeriod != this.vwapPeriod)
        {
            this.vwapPeriod = vwapPeriod;
            sessionVolume = 0m;
            sessionVolumeWeightedPrice = 0m;
            sessionPriceSquaredVolume = 0m;
        }

        // May emit the previous bar as a side effect.
        var bar = EnsureBar(timestamp, periodDate);

        decimal printDelta = 0m;
        if (!filtered)
        {
            printDelta = aggressor switch
            {
                TradeAggressor.Buy => quantity,
                TradeAggressor.Sell => -quantity,
                _ => 0m,
            };
        }

        // The first print seeds the extremes; cumulative-delta values are taken before this
        // print's delta is added.
        if (bar.Trades == 0)
        {
            bar.Open = price;
            bar.High = price;
            bar.Low = price;
            bar.CumulativeDeltaOpen = cumulativeDelta;
            bar.CumulativeDeltaHigh = cumulativeDelta;
            bar.CumulativeDeltaLow = cumulativeDelta;
        }

        // Using >= means a repeat print at the high restarts DeltaSinceHigh, which then counts
        // only this and later prints.
        if (price >= bar.High)
        {
            bar.High = price;
            bar.DeltaSinceHigh = 0m;
        }

        if (price <= bar.Low)
        {
            bar.Low = price;
            bar.DeltaSinceLow = 0m;
        }

        bar.Close = price;
        bar.Volume += quantity;
        bar.Trades++;
        bar.SumPriceVolume += price * quantity;
        bar.SumPrice2Volume += price * price * quantity;

        // Non-time bars end one millisecond after their latest print.
        if (options.BarType != OrderFlowBarType.Time)
            bar.EndTime = timestamp.AddMilliseconds(1);

        if (printDelta > 0m)
            bar.BuyVolume += printDelta;
        else if (printDelta < 0m)
            bar.SellVolume -= printDelta;

        bar.DeltaSinceHigh += printDelta;
        bar.DeltaSinceLow += printDelta;

        decimal delta = bar.Delta;
        // The running intra-bar delta extremes are seeded on the first trade, since their initial
        // values are not meaningful.
        if (bar.Trades == 1)
        {
            bar.MaxDelta = delta;
            bar.MinDelta = delta;
        }
        else
        {
            bar.MaxDelta = Math.Max(bar.MaxDelta, delta);
            bar.MinDelta = Math.Min(bar.MinDelta, delta);
        }

        cumulativeDelta += printDelta;
        bar.CumulativeDeltaHigh = Math.Max(bar.CumulativeDeltaHigh, cumulativeDelta);
        bar.CumulativeDeltaLow = Math.Min(bar.CumulativeDeltaLow, cumulativeDelta);
        bar.CumulativeDeltaClose = cumulativeDelta;

        sessionVolume += quantity;
        sessionVolumeWeightedPrice += price * quantity;
        sessionPriceSquaredVolume += price * price * quantity;
        UpdateSessionVwap(bar);

        // Only unfiltered prints with a known side reach cells; buy aggressors lift the ask,
        // others hit the bid.
        if (!filtered && aggressor != TradeAggressor.Unknown)
        {
            var cell = EnsureCell(bar, price);
            if (cell is not null)
            {
                if (aggressor == TradeAggressor.Buy)
                    cell.AskVolume += quantity;
                else
                    cell.BidVolume += quantity;
                cell.Trades++;
            }
        }

        if (options.BarType == OrderFlowBarType.Delta)
            CompleteDeltaBarIfNeeded(bar);
        else if (options.BarType == OrderFlowBarType.Tick)
            EmitIfNeeded();

        return new OrderFlowClassifiedPrint(print, timestamp, quantity, aggressor, filtered, periodDate);
    }

    /// <summary>
    /// Flushes the open bar; without this call the last bar never reaches Bars.
    /// </summary>
    public void Complete() => EmitIfNeeded();

    /// <summary>
    /// Open time of the most recently started bar, still set after that bar is emitted.
    /// </summary>
    public DateTime LastBarTime => currentOpenUtc;

    /// <summary>
    /// Under the up/down-tick rule, an uptick is a buy and a downtick is a sell, while an unchanged
    /// price repeats the previous inferred side. For example, prices 10, 10.5, 10.5, 10.25 give the
    /// initial inferred side, Buy, Buy, Sell. Other delta types pass the print's side through but
    /// still record the price.
    /// </summary>
    private TradeAggressor ClassifyAggressor(TradeAggressor printAggressor, decimal price)
    {
        if (options.DeltaType != OrderFlowDeltaType.UpDownTick)
        {
            previousPrice = price;
            return printAggressor;
        }

        decimal? previous = previousPrice;
        TradeAggressor ruleAggressor;
        if (previous is not null && price > previous.Value)
            ruleAggressor = TradeAggressor.Buy;
        else if (previous is not null && price < previous.Value)
            ruleAggressor = TradeAggressor.Sell;
        else
            ruleAggressor = inferredAggressor;

        previousPrice = price;
        inferredAggressor = ruleAggressor;
        return ruleAggressor;
    }

    private OrderFlowBar EnsureBar(DateTime timestamp, DateOnly tradingDate)
    {
        if (options.BarType == OrderFlowBarType.Time)
        {
            // Time bars are keyed only by their open time, so a trading-date change inside one
            // window does not split the bar.
            var openUtc = DateTime.SpecifyKind(options.BarOpenUtc!(timestamp), DateTimeKind.Utc);
            if (current is not null && currentOpenUtc != openUtc)
                EmitIfNeeded();

            if (current is null)
            {
                current = new OrderFlowBar
                {
                    Time = openUtc,
                    EndTime = DateTime.SpecifyKind(options.BarEndUtc!(openUtc), DateTimeKind.Utc),
                    TradingDate = tradingDate,
                };
                currentOpenUtc = openUtc;
            }

            return current;
        }

        // Non-time bars keep accumulating while the trading date is unchanged; tick and delta bars
        // are closed elsewhere.
        if (current is not null && current.TradingDate == tradingDate)
            return current;

        EmitIfNeeded();
        // The check compares against the last date, so a bar closed by a delta threshold keeps
        // deltaState, while a new date clears it.
        if (this.tradingDate != tradingDate)
            deltaState = 0;
        this.tradingDate = tradingDate;

        current = new OrderFlowBar
        {
            Time = timestamp,
            EndTime = timestamp.AddMilliseconds(1),
            TradingDate = tradingDate,
        };
        currentOpenUtc = timestamp;

        return current;
    }

    /// <summary>
    /// Maps the price to its level via CellPrice. Once a bar holds MaxCellsPerBar levels, new
    /// levels are dropped and counted, but existing levels still accumulate.
    /// </summary>
    private OrderFlowCell? EnsureCell(OrderFlowBar bar, decimal price)
    {
        decimal cellPrice = options.CellPrice(price);
        if (!bar.Cells.TryGetValue(cellPrice, out var cell))
        {
            if (bar.Cells.Count >= options.MaxCellsPerBar)
            {
                DroppedCells++;
                return null;
            }

            cell = new OrderFlowCell { Price = cellPrice };
            bar.Cells.Add(cellPrice, cell);
        }

        return cell;
    }

    /// <summary>
    /// The threshold depends on the prior direction. With TrendDelta 100 and ReversalDelta 50, a
    /// bar after an up bar closes at delta 100 or -50, while a bar with no prior direction needs
    /// 100 or -100. Otherwise the bar stays open.
    /// </summary>
    private void CompleteDeltaBarIfNeeded(OrderFlowBar bar)
    {
        decimal delta = bar.Delta;
        decimal trendDelta = options.TrendDelta;
        decimal reversalDelta = options.ReversalDelta;
        int markerState = 0;

        if (deltaState > 0)
        {
            if (delta >= trendDelta)
                markerState = 1;
            else if (delta <= -reversalDelta)
                markerState = -1;
        }
        else if (deltaState < 0)
        {
            if (delta <= -trendDelta)
                markerState = -1;
            else if (delta >= reversalDelta)
                markerState = 1;
        }
        else
        {
            if (delta >= trendDelta)
                markerState = 1;
            else if (delta <= -trendDelta)
                markerState = -1;
        }

        if (markerState == 0)
            return;

        deltaState = markerState;
        EmitIfNeeded();
    }

    private void UpdateSessionVwap(OrderFlowBar bar)
    {
        // Zero session volume, such as from zero-quantity prints, leaves the previous VWAP values
        // on the bar.
        if (sessionVolume <= 0m)
            return;

        decimal vwap = sessionVolumeWeightedPrice / sessionVolume;
        bar.SessionVwap = decimal.Round(vwap, 8, MidpointRounding.AwayFromZero);
        // Variance is the volume-weighted mean of squared price minus the square of VWAP. For 10
        // lots at 100 and 10 at 102, this is 10202 - 10201 = 1, giving a standard deviation of 1.
        // It is clamped at zero because rounding can push it slightly negative.
        decimal variance = sessionPriceSquaredVolume / sessionVolume - vwap * vwap;
        bar.SessionVwapStdDev = Math.Round(Math.Sqrt((double)Math.Max(0m, variance)), 8);
    }

    private void EmitIfNeeded()
    {
        if (current is null)
            return;
        // Bars opened before EmitFromUtc are discarded, but current is still cleared so building
        // continues.
        if (current.Time >= options.EmitFromUtc)
            builtBars.Add(current);
        current = null;
    }
}
