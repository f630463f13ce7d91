using WELVORO.Core.MarketData;

namespace WELVORO.Api.Services;

/// <summary>
/// The order-flow aggregator's state: bars by start time (at most maxBars, oldest evicted), each
/// with its bid/ask volume by price; the session's volume profile; and the totals of evicted
/// bars per session date.
/// </summary>
public sealed partial class LiveOrderFlowAggregator
{
    private readonly SortedDictionary<DateTime, OrderFlowBar> barsByStart = new();
    private readonly SortedDictionary<decimal, OrderFlowCell> sessionProfile = new();
    private readonly Dictionary<DateOnly, decimal> evictedSessionDelta = new();
    private readonly Dictionary<DateOnly, (decimal, decimal, decimal)> evictedSessionMoments = new();

    public LiveOrderFlowAggregator(
        Func<DateTime, DateTime> barStart,
        Func<DateTime, DateOnly> sessionDate,
        int maxBars = DefaultMaxBars,
        decimal? impliedRegularVolume = null)
    {
        ArgumentNullException.ThrowIfNull(barStart);
        ArgumentNullException.ThrowIfNull(sessionDate);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBars, 1);
        this.barStart = barStart;
        this.sessionDate = sessionDate;
        this.maxBars = maxBars;
        this.impliedRegularVolume = impliedRegularVolume;
    }

    /// <summary>Trailing zeros are dropped, so 1.2500 and 1.25 are one price level.</summary>
    private static decimal NormalizePrice(decimal price) => price / 1.000000000000000000000000000000000m;

    /// <summary>Adds the volumes at the price; a new level is opened only while the map is under its cap.</summary>
    private static void AccumulateLevel(SortedDictionary<decimal, OrderFlowCell> levels, decimal price, decimal bidVolume, decimal askVolume, int maxLevels)
    {
        if (!levels.TryGetValue(price, out var cell))
        {
            if (levels.Count >= maxLevels)
                return;
            cell = new OrderFlowCell();
            levels.Add(price, cell);
        }

        cell.BidVolume += bidVolume;
        cell.AskVolume += askVolume;
    }

    private sealed class OrderFlowCell
    {
        public decimal BidVolume { get; set; }
        public decimal AskVolume { get; set; }
    }

    private sealed class OrderFlowBar(DateOnly sessionDate)
    {
        public DateOnly SessionDate { get; } = sessionDate;
        public SortedDictionary<decimal, OrderFlowCell> Cells { get; } = new();
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }
        public long TradeCount { get; set; }
        public decimal Volume { get; set; }
        public decimal BidVolume { get; set; }
        public decimal AskVolume { get; set; }
        public decimal MaxDelta { get; set; }
        public decimal MinDelta { get; set; }
        public decimal DeltaSinceHigh { get; set; }
        public decimal DeltaSinceLow { get; set; }
        public decimal PriceVolume { get; set; }
        public decimal PriceSquaredVolume { get; set; }
    }
}

public sealed partial class LiveOrderFlowAggregator
{
    // What the live depth service reads of the aggregator (LiveMarketDepthService).
    private readonly object gate = new();

    /// <summary>Grows with every print taken in, so a changed grid has a new version.</summary>
    public long Version { get { lock (gate) return tradePrintCount; } }

    /// <summary>The price cells the retained bars hold.</summary>
    public int CellCount { get { lock (gate) return retainedCellCount; } }

    public void Add(IReadOnlyList<TradePrint> prints)
    {
        lock (gate)
        {
            foreach (var print in prints)
                Ingest(print);
        }
    }

    /// <summary>The retained bars oldest first, the session profile by price, and the size scale.</summary>
    public (IReadOnlyList<Models.LiveOrderFlowBarDto> Bars, IReadOnlyList<Models.LiveOrderFlowLevelDto> Profile, long SizeScale) Snapshot()
    {
        lock (gate)
        {
            var bars = barsByStart.Select(pair => new Models.LiveOrderFlowBarDto(
                pair.Key, pair.Value.Open, pair.Value.High, pair.Value.Low, pair.Value.Close,
                pair.Value.Volume, pair.Value.BidVolume, pair.Value.AskVolume, pair.Value.MaxDelta, pair.Value.MinDelta,
                ToLevels(pair.Value.Cells))).ToList();
            return (bars, ToLevels(sessionProfile), sizeScale.GetValueOrDefault(1L));
        }
    }

    private static List<Models.LiveOrderFlowLevelDto> ToLevels(SortedDictionary<decimal, OrderFlowCell> cells)
        => cells.Select(cell => new Models.LiveOrderFlowLevelDto(cell.Key, cell.Value.BidVolume, cell.Value.AskVolume)).ToList();
}
