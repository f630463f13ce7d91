using System.IO;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.CTrader.Api;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService
{
    private sealed record MarketWindow(
        decimal? Price,
        DateTime? OpenedAt,
        decimal? StopPrice,
        DateTime? ClosedAt,
        DateTime? LastUpdated);

    internal sealed partial class DerivedQuoteSeries
    {
        private Symbol Instrument;
        private Timeframe Period;
        private readonly List<Tick> Ticks;
        private long CurrentBarStart;
        private int TicksAtBarStart;

        public void AddTick(Tick tick)
        {
            // A tick is accepted only if it is a UTC quote for this series' instrument with a
            // positive bid and an ask no lower than the bid. Any failure throws instead of
            // skipping the tick.
            if (tick.Symbol != Instrument || tick.Timestamp.Kind != DateTimeKind.Utc || tick.TickType != TickType.Quote)
            {
                throw new InvalidDataException(Messages.ErrorText.eiL());
            }

            var bid = tick.BidPrice;
            if (!bid.HasValue)
            {
                throw new InvalidDataException(Messages.ErrorText.eiL());
            }

            var bidPrice = bid.Value;
            var ask = tick.AskPrice;
            if (!ask.HasValue)
            {
                throw new InvalidDataException(Messages.ErrorText.eiL());
            }

            var askPrice = ask.Value;
            if (bidPrice <= decimal.Zero || askPrice < bidPrice)
            {
                throw new InvalidDataException(Messages.ErrorText.eiL());
            }

            if (Ticks.Count > 0)
            {
                var last = Ticks[Ticks.Count - 1];
                // Ticks must arrive in non-decreasing time order. A tick with the same timestamp
                // replaces the last one, so the series never holds two ticks with equal times.
                if (tick.Timestamp < last.Timestamp)
                {
                    throw new InvalidDataException(Messages.ErrorText.eil());
                }

                if (tick.Timestamp == last.Timestamp)
                {
                    Ticks[Ticks.Count - 1] = tick;
                    return;
                }
            }

            // In tick mode every distinct timestamp is its own bucket. Otherwise the bucket is the
            // whole minute, for example 10:00:59 and 10:00:05 share a bucket and 10:01:00 starts a
            // new one.
            var bucket = Period.IsTick
                ? tick.Timestamp.Ticks
                : tick.Timestamp.Ticks / TimeSpan.TicksPerMinute;

            if (bucket == CurrentBarStart)
            {
                // Per minute, the first tick is kept and the second is appended. Every later tick
                // in that minute overwrites the second. For ticks at 10:00:05, 10:00:20 and
                // 10:00:40, the series keeps 10:00:05 and 10:00:40.
                if (!Period.IsTick && Ticks.Count > TicksAtBarStart + 1)
                {
                    Ticks[Ticks.Count - 1] = tick;
                    return;
                }
            }
            else
            {
                CurrentBarStart = bucket;
                TicksAtBarStart = Ticks.Count;
            }

            // The size cap is checked only before appending. Replacements never grow the list, so
            // they pass even at the cap.
            if (Ticks.Count >= 2000000)
            {
                throw new InvalidDataException(Messages.ErrorText.eiM());
            }

            Ticks.Add(tick);
        }
    }

    internal sealed partial class SpotQuoteConverter
    {
        private Symbol Instrument;
        private decimal? BidPrice;
        private decimal? AskPrice;
        private DateTime? LastBidTime;
        private DateTime? LastAskTime;
        private DateTime? LastQuoteTime;
        private TimeSpan MaxAge;

        public Tick? ToTick(ProtoOASpotEvent spot)
        {
            // Equal timestamps are allowed here; only a step backwards throws.
            var timestamp = LiveTradingService.GetSpotTime(spot);
            if (LastQuoteTime.HasValue && timestamp < LastQuoteTime.Value)
            {
                throw new InvalidDataException(Messages.ErrorText.eim());
            }

            decimal? bid = spot.HasBid
                ? CTraderClient.ConvertRelativePrice(checked((long)spot.Bid))
                : BidPrice;
            decimal? ask = spot.HasAsk
                ? CTraderClient.ConvertRelativePrice(checked((long)spot.Ask))
                : AskPrice;

            if (bid.HasValue && bid.Value <= decimal.Zero)
            {
                throw new InvalidDataException(Messages.ErrorText.eiN());
            }

            if (ask.HasValue && ask.Value <= decimal.Zero)
            {
                throw new InvalidDataException(Messages.ErrorText.eiN());
            }

            // A crossed quote throws only when both sides arrive in the same event. A cross formed
            // with a carried-over side is dropped further down instead.
            if (spot.HasBid && spot.HasAsk && ask < bid)
            {
                throw new InvalidDataException(Messages.ErrorText.eiN());
            }

            // The clock and the stored sides advance before the drop checks below, so an update
            // that yields no tick still updates state.
            LastQuoteTime = timestamp;
            if (spot.HasBid)
            {
                LastBidTime = timestamp;
                BidPrice = bid;
            }

            if (spot.HasAsk)
            {
                AskPrice = ask;
                LastAskTime = timestamp;
            }

            // No tick is produced until both a bid and an ask have been seen.
            if (!BidPrice.HasValue)
            {
                return null;
            }

            var bidPrice = BidPrice.Value;
            if (!AskPrice.HasValue)
            {
                return null;
            }

            var askPrice = AskPrice.Value;
            if (askPrice < bidPrice)
            {
                return null;
            }

            // Each side's age is measured from its own last update. A side older than MaxAge
            // suppresses the tick until it is refreshed.
            TimeSpan? bidAge = LastBidTime.HasValue ? timestamp - LastBidTime.Value : null;
            if (bidAge > MaxAge)
            {
                return null;
            }

            TimeSpan? askAge = LastAskTime.HasValue ? timestamp - LastAskTime.Value : null;
            if (askAge > MaxAge)
            {
                return null;
            }

            return Tick.Quote(Instrument, timestamp, bidPrice, askPrice, 1L, 1L, null, null, 1, 1L);
        }
    }
}
