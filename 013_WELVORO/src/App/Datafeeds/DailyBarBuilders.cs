/*
 * Builds daily bars from market data in two ways. DailyBarBuilder folds bars into one bar per
 * session day from the session calendar. TradeBarBuilder folds trade prints into one accumulator
 * per Eastern market day and publishes each change as a Bar. Both keep an in-progress day between
 * calls and call CompleteDay() when input for a later day arrives.
 */
using WELVORO.Api.Services;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using System;
using System.Threading;
using Bar = WELVORO.Core.Models.Bar;

namespace App.Datafeeds
{
    internal sealed partial class DailyBarBuilder : Backtesting.LiveBarBuilder
    {
        /// <summary>
        /// Maps a bar timestamp to the UTC open and completion of its session day.
        /// </summary>
        private readonly IChartSessionCalendar sessionCalendar;

        /// <summary>
        /// The daily bar being built; null until the first bar arrives.
        /// </summary>
        private Bar currentBar;

        private DateTime currentDayOpenUtc;

        private DateTime currentCompletionUtc;

        private Action<Bar> barCompleted;

        /// <summary>
        /// Order matters: a change of session day is detected against currentDayOpenUtc before that
        /// field is overwritten below, and CompleteDay() runs while currentBar still holds the old day.
        /// </summary>
        public void Update(Bar bar)
        {
            DateTime sessionOpenUtc = sessionCalendar.GetDailyBarOpenUtc(bar.Timestamp);
            DateTime dayStamp = DailyStamp(sessionOpenUtc);
            if (currentBar is not null && sessionOpenUtc != currentDayOpenUtc)
            {
                CompleteDay();
            }

            // This is re-checked after CompleteDay(), so whether this bar starts a new day or is
            // merged depends on the currentBar that call leaves behind.
            if (currentBar is not null)
            {
                currentBar = MergeDaily(currentBar, bar);
                return;
            }

            // The stored bar is stamped with DailyStamp(sessionOpenUtc), but the raw session open goes into
            // currentDayOpenUtc, and later days are compared against that raw value.
            currentBar = new Bar(bar.Symbol, dayStamp, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume, Timeframe.Daily, 0L, null, null, bar.VolumeScale)
            {
                VolumeKind = bar.VolumeKind
            };
            currentDayOpenUtc = sessionOpenUtc;
            currentCompletionUtc = sessionCalendar.GetDailyBarCompletionUtc(bar.Timestamp);
        }

        /// <summary>
        /// Previews the daily bar that would include this bar without changing any field. The same
        /// session as currentBar gives the merge; any other session, or no current bar, gives a
        /// daily bar built from this bar alone.
        /// </summary>
        public Bar BuildDailyBar(Bar bar)
        {
            DateTime sessionOpenUtc = sessionCalendar.GetDailyBarOpenUtc(bar.Timestamp);
            DateTime dayStamp = DailyStamp(sessionOpenUtc);
            if (currentBar is not null && sessionOpenUtc == currentDayOpenUtc)
            {
                return MergeDaily(currentBar, bar);
            }

            return new Bar(bar.Symbol, dayStamp, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume, Timeframe.Daily, 0L, null, null, bar.VolumeScale)
            {
                VolumeKind = bar.VolumeKind
            };
        }
    }

    internal sealed partial class TradeBarBuilder : Backtesting.LiveBarBuilder
    {
        private Symbol symbol;
        private BarAccumulator accumulator;
        private DateTime lastCompletedDay;
        private Bar latestBar;

        private Action<Bar> barCompleted;

        internal void ProcessTradePrint(TradePrint trade)
        {
            DateTimeOffset printTime = DateTimeOffset.FromUnixTimeMilliseconds(trade.TimestampUnixMilliseconds);
            DateTime tradeDay = MassiveLiveBrokerClient.EasternMarketDay(printTime.UtcDateTime);
            // Prints for a day that is already completed are dropped.
            if (tradeDay <= lastCompletedDay)
            {
                return;
            }

            // A default Day means nothing has been accumulated yet. Otherwise a later day closes
            // the current one, and an earlier day is ignored.
            if (accumulator.Day != default(DateTime))
            {
                if (tradeDay > accumulator.Day)
                {
                    CompleteDay();
                }
                else if (tradeDay < accumulator.Day)
                {
                    return;
                }
            }

            BarAccumulator next = accumulator.Apply(tradeDay, trade);
            // Apply returns this unchanged only when the print affects nothing, and any other
            // result has a larger Count, so equality means there is nothing to publish.
            if (next == accumulator)
            {
                return;
            }

            accumulator = next;
            // Volatile.Write lets a thread reading latestBar see the newly built bar.
            Volatile.Write(ref latestBar, next.ToBar(symbol));
        }

        internal readonly partial record struct BarAccumulator(DateTime Day, decimal Open, decimal High, decimal Low, decimal Close, long Volume, long VolumeScale, long Count)
        {
            internal BarAccumulator Apply(DateTime day, TradePrint trade)
            {
                bool setsHighLow = trade.UpdatesHighLow && !trade.AdditionalIntradayHighLow;
                bool setsOpenClose = trade.UpdatesOpenClose && !trade.AdditionalIntradayOpenClose;
                if (!setsHighLow && !setsOpenClose && !trade.UpdatesVolume)
                {
                    return this;
                }

                // Zero counts as unset in Open, High and Low, and an open/close-only print seeds
                // the range while High is zero. For example, an empty accumulator with such a
                // print at 10 gives Open, High, Low and Close of 10. A second print at 12 leaves
                // High and Low at 10 and sets Close to 12.
                bool widensRange = setsHighLow || (setsOpenClose && High == decimal.Zero);
                long newVolume;
                long newVolumeScale;
                // Until a volume scale is set (0), the trade's SizeScale stands in as the existing
                // one, so the first print fixes the scale.
                if (trade.UpdatesVolume)
                {
                    (long, long) sum = MarketDataQuantityEncoding.Add(Volume, (VolumeScale == 0L) ? trade.SizeScale : VolumeScale, trade.Size, trade.SizeScale);
                    newVolume = sum.Item1;
                    newVolumeScale = sum.Item2;
                }
                else
                {
                    newVolume = Volume;
                    newVolumeScale = (VolumeScale == 0L) ? trade.SizeScale : VolumeScale;
                }

                // checked makes a Count overflow throw instead of wrapping.
                return new BarAccumulator(
                    day,
                    (setsOpenClose && Open == decimal.Zero) ? trade.Price : Open,
                    widensRange ? Math.Max(High, trade.Price) : High,
                    widensRange ? ((Low == decimal.Zero) ? trade.Price : Math.Min(Low, trade.Price)) : Low,
                    setsOpenClose ? trade.Price : Close,
                    newVolume,
                    newVolumeScale,
                    checked(Count + 1L));
            }
        }
    }
}
