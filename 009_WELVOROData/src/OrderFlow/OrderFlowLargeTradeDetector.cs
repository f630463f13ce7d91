/*
 * Groups classified trade prints into candidate large trades and keeps those whose total size
 * reaches a size threshold. The mode picks the grouping: bursts of same-side prints, runs of
 * prints under one unchanged bid/ask quote, or per-price buckets within a time bar. Each finished
 * group passes through the private Add, which counts it and keeps it only if it reaches the fixed
 * minimum or the auto floor. Complete then settles the final threshold, filters the kept groups
 * and orders them by time.
 */
using WELVORO.Core.MarketData;

namespace WELVORO.Data.OrderFlow;

public sealed class OrderFlowLargeTradeDetector
{
    public const double AutoPercentile = 0.995; public const decimal AutoThresholdFloor = 20m;
    /// <summary>
    /// Sizes of every finished group, gathered only when no positive minimum is set, for the
    /// automatic percentile threshold.
    /// </summary>
    private readonly List<decimal> _global = [];
    private readonly List<OrderFlowLargeTrade> _accepted = [];
    private readonly OrderFlowLargeTradeMode _mode; private readonly decimal _minimum; private readonly Func<DateTime, DateTime> _barOf;
    private readonly Dictionary<decimal, OrderFlowLargeTrade> _price = [];
    private DateTime? _priceBar; private OrderFlowLargeTrade? _current; private TradeAggressor _side; private (decimal Bid, decimal Ask)? _quote; private long _merged; private decimal _threshold;
    /// <summary>
    /// The bar function is required only in Price mode, the sole mode that calls it.
    /// </summary>
    public OrderFlowLargeTradeDetector(OrderFlowLargeTradeMode mode, decimal minimum, Func<DateTime, DateTime> barOf) { if (mode == OrderFlowLargeTradeMode.Price && barOf is null) throw new ArgumentNullException(nameof(barOf)); _mode = mode; _minimum = minimum; _barOf = barOf; }
    public OrderFlowLargeTradeMode Mode => _mode; public long MergedTrades { get => _merged; private set => _merged = value; } public decimal Threshold { get => _threshold; private set => _threshold = value; }
    /// <summary>
    /// A quote counts only when both sides are present, bid is above zero and ask is not below bid;
    /// otherwise it becomes null. An unchanged quote keeps the open group, while any change closes
    /// it first.
    /// </summary>
    public void UpdateQuote(decimal? bid, decimal? ask) { if (_mode != OrderFlowLargeTradeMode.ConsistentBidAsk) return; (decimal Bid, decimal Ask)? next = null; if (bid is not null && ask is not null) { var b = bid.Value; var a = ask.Value; if (b > 0 && a >= b) next = (b, a); } if (_quote == next) return; Flush(); _quote = next; }
    public void Add(in OrderFlowClassifiedPrint print)
    {
        var price = MarketDepthPrice.Normalize(print.Print.Price);
        switch (_mode)
        {
            case OrderFlowLargeTradeMode.Block:
                // The 1 ms window is measured from the group's first print, not the latest one:
                // prints at 0, 0.8 and 1.5 ms make two groups.
                if (_current is not null && _side == print.Side && print.TimeUtc - _current.Time <= TimeSpan.FromMilliseconds(1)) Merge(_current, price, in print);
                else { Flush(); _current = New(in print, price); _side = print.Side; }
                break;
            case OrderFlowLargeTradeMode.ConsistentBidAsk:
                // Prints that arrive with no valid quote are dropped, not held back.
                if (_quote is null) break;
                if (_current is not null) Merge(_current, price, in print);
                else _current = New(in print, price);
                break;
            default:
                var d = _barOf(print.TimeUtc);
                // A new bar closes every price bucket of the previous bar before new prints are
                // bucketed.
                if (_priceBar != d) { CompletePriceBars(); _priceBar = d; }
                if (_price.TryGetValue(price, out var price_bucket)) Merge(price_bucket, price, in print);
                else _price[price] = New(in print, price);
                break;
        }
    }
    public List<OrderFlowLargeTrade> Complete()
    {
        // A positive minimum overrides the percentile threshold.
        Flush(); CompletePriceBars(); Threshold = _minimum > 0 ? _minimum : AutomaticThreshold();
        return _accepted.Where(t => t.Size >= Threshold).OrderBy(t => t.Time).ToList();
    }
    private decimal AutomaticThreshold()
    { if (_global.Count == 0) return AutoThresholdFloor; _global.Sort(); var i = (int)Math.Ceiling(AutoPercentile * _global.Count) - 1; return Math.Max(AutoThresholdFloor, _global[Math.Clamp(i, 0, _global.Count - 1)]); }
    private static OrderFlowLargeTrade New(in OrderFlowClassifiedPrint print, decimal price) { var t = new OrderFlowLargeTrade { Time = print.TimeUtc, MinPrice = price, MaxPrice = price }; Merge(t, price, in print); return t; }
    /// <summary>
    /// Prints with neither Buy nor Sell side add to Size and Prints but to neither side volume.
    /// </summary>
    private static void Merge(OrderFlowLargeTrade t, decimal price, in OrderFlowClassifiedPrint print) { t.Prints++; t.Size += print.Quantity; t.MinPrice = Math.Min(t.MinPrice, price); t.MaxPrice = Math.Max(t.MaxPrice, price); t.SumPriceVolume += price * print.Quantity; if (print.Side == TradeAggressor.Buy) t.BuyVolume += print.Quantity; else if (print.Side == TradeAggressor.Sell) t.SellVolume += print.Quantity; }
    private void Flush()
    { if (_current is null) return; Add(_current); _current = null; }
    private void CompletePriceBars()
    { foreach (var t in _price.Values) Add(t); _price.Clear(); }
    /// <summary>
    /// This pre-filter is always at or below the final threshold, since the auto threshold never
    /// drops below the floor.
    /// </summary>
    private void Add(OrderFlowLargeTrade t) { var m = MergedTrades; if (_minimum <= 0) _global.Add(t.Size); if (t.Size >= (_minimum > 0 ? _minimum : AutoThresholdFloor)) _accepted.Add(t); MergedTrades = m + 1; }
}
