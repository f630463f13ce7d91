/*
 * Builds order-flow bars from trade prints, keeping a rolling window of at most maxBars bars plus
 * a volume-at-price profile for the current session. Each accepted print becomes a volume, is
 * split into bid or ask side by its aggressor, is added to the session profile, and is then folded
 * into the bar chosen by barStart. When the window overflows, the earliest bar's delta and volume
 * sums move into per-session evicted totals, so session figures survive eviction.
 */
using WELVORO.Core.MarketData;
using System.IO;

namespace WELVORO.Api.Services;

public sealed partial class LiveOrderFlowAggregator
{
    public const int DefaultMaxBars = 120;
    public const int MaxCellsPerBar = 2000;
    public const int MaxProfileLevels = 10000;
    private readonly Func<DateTime, DateTime> barStart;
    private readonly Func<DateTime, DateOnly> sessionDate;
    private readonly int maxBars;
    private DateOnly? currentSessionDate;
    private long tradePrintCount;
    private long? sizeScale;
    /// <summary>
    /// Number of price cells across all retained bars; it grows as bars gain cells and shrinks when
    /// a bar is evicted.
    /// </summary>
    private int retainedCellCount;
    private readonly decimal? impliedRegularVolume;

    private void Ingest(TradePrint print)
    {
        if (print.Size <= 0L)
        {
            return;
        }
        if (print.Price <= 0m)
        {
            return;
        }
        if (print.SizeScale <= 0L)
        {
            throw new InvalidDataException(Localization.Messages.LiveOrderFlowPositiveSizeScale());
        }
        // The round-trip check rejects sizes that decimal cannot divide exactly: Size 5 with scale
        // 2 gives 2.5 and passes, while Size 1 with scale 3 gives 0.333... and fails.
        decimal volume = (decimal)print.Size / (decimal)print.SizeScale;
        if (volume * (decimal)print.SizeScale != (decimal)print.Size)
        {
            throw new InvalidDataException(Localization.Messages.LiveOrderFlowRepresentableVolume());
        }
        // Keeps the largest scale seen so far.
        sizeScale = Math.Max(sizeScale.GetValueOrDefault(1L), print.SizeScale);
        DateTime tradeTime = DateTimeOffset.FromUnixTimeMilliseconds(print.TimestampUnixMilliseconds).UtcDateTime;
        decimal price = NormalizePrice(print.Price);
        // Sellers hit the bid and buyers lift the ask.
        decimal bidVolume = print.Aggressor == TradeAggressor.Sell ? volume : 0m;
        decimal askVolume = print.Aggressor == TradeAggressor.Buy ? volume : 0m;

        DateOnly session = sessionDate(tradeTime);
        // The profile resets only when the session moves forward; a late print from an earlier
        // session skips the profile but still reaches its bar.
        if (!currentSessionDate.HasValue || session > currentSessionDate.Value)
        {
            sessionProfile.Clear();
            currentSessionDate = session;
        }
        if (session == currentSessionDate && (bidVolume > 0m || askVolume > 0m))
        {
            AccumulateLevel(sessionProfile, price, bidVolume, askVolume, MaxProfileLevels);
        }

        DateTime start = DateTime.SpecifyKind(barStart(tradeTime), DateTimeKind.Utc);
        if (!barsByStart.TryGetValue(start, out var bar))
        {
            // With the window full, a print older than every retained bar is counted but otherwise
            // dropped, so it cannot push out newer bars.
            if (barsByStart.Count >= maxBars && start < barsByStart.Keys.First())
            {
                tradePrintCount++;
                return;
            }
            bar = new OrderFlowBar(session);
            barsByStart.Add(start, bar);
            if (barsByStart.Count > maxBars)
            {
                KeyValuePair<DateTime, OrderFlowBar> oldest = barsByStart.First();
                retainedCellCount -= oldest.Value.Cells.Count;
                evictedSessionDelta[oldest.Value.SessionDate] = evictedSessionDelta.GetValueOrDefault(oldest.Value.SessionDate) + oldest.Value.AskVolume - oldest.Value.BidVolume;
                var moments = evictedSessionMoments.GetValueOrDefault(oldest.Value.SessionDate);
                evictedSessionMoments[oldest.Value.SessionDate] = (moments.Item1 + oldest.Value.Volume, moments.Item2 + oldest.Value.PriceVolume, moments.Item3 + oldest.Value.PriceSquaredVolume);
                barsByStart.Remove(oldest.Key);
            }
            // Evicted totals for sessions earlier than the oldest retained bar's session are no
            // longer needed and are discarded.
            DateOnly oldestSession = barsByStart.First().Value.SessionDate;
            foreach (DateOnly key in evictedSessionDelta.Keys.Where(date => date < oldestSession).ToList())
            {
                evictedSessionDelta.Remove(key);
            }
            foreach (DateOnly key in evictedSessionMoments.Keys.Where(date => date < oldestSession).ToList())
            {
                evictedSessionMoments.Remove(key);
            }
        }

        decimal delta = askVolume - bidVolume;
        if (bar.TradeCount == 0L)
        {
            bar.Open = bar.High = bar.Low = price;
        }
        // Using >= and <= also resets the running delta on a retest of the extreme, and since
        // delta is added at the end, DeltaSinceHigh and DeltaSinceLow include this print.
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
        bar.TradeCount++;
        // Bar delta after this print, computed before the volumes are added; a buy of 3 then a
        // sell of 5 gives 3 then -2, so MaxDelta is 3 and MinDelta is -2.
        decimal cumulativeDelta = bar.AskVolume + askVolume - (bar.BidVolume + bidVolume);
        bar.MaxDelta = bar.TradeCount == 1L ? cumulativeDelta : Math.Max(bar.MaxDelta, cumulativeDelta);
        bar.MinDelta = bar.TradeCount == 1L ? cumulativeDelta : Math.Min(bar.MinDelta, cumulativeDelta);
        bar.Volume += volume;
        bar.BidVolume += bidVolume;
        bar.AskVolume += askVolume;
        if (bidVolume > 0m || askVolume > 0m)
        {
            int cellsBefore = bar.Cells.Count;
            AccumulateLevel(bar.Cells, price, bidVolume, askVolume, MaxCellsPerBar);
            retainedCellCount += bar.Cells.Count - cellsBefore;
        }
        bar.PriceVolume += price * volume;
        bar.PriceSquaredVolume += price * price * volume;
        bar.DeltaSinceHigh += delta;
        bar.DeltaSinceLow += delta;
        tradePrintCount++;
    }
}
