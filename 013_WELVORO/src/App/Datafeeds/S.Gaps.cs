using WELVORO.Api.Services;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using Bar = WELVORO.Core.Models.Bar;

namespace Backtesting
{
    /// <summary>
    /// The base of the daily bar builders (App/Datafeeds/S.cs): the stamp of a day's bar and the
    /// merge of a bar into the running one, which both builders share.
    /// </summary>
    internal abstract class J
    {
        /// <summary>A daily bar is stamped with the date its session opened on.</summary>
        protected static DateTime a(DateTime sessionOpenUtc) => DateTime.SpecifyKind(sessionOpenUtc.Date, DateTimeKind.Utc);

        /// <summary>The running bar with the bar merged: its open, the widest range, the bar's close and the summed volume.</summary>
        protected static Bar A(Bar current, Bar bar)
        {
            var volume = MarketDataQuantityEncoding.Add(current.Volume, current.VolumeScale, bar.Volume, bar.VolumeScale);
            return new Bar(current.Symbol, current.Timestamp, current.Open, Math.Max(current.High, bar.High), Math.Min(current.Low, bar.Low), bar.Close, volume.RawValue, current.Timeframe, 0L, null, null, volume.Scale)
            {
                VolumeKind = current.VolumeKind
            };
        }
    }
}

namespace App.Datafeeds
{
    internal sealed partial class DailyBarBuilder
    {
        /// <summary>Hands on the running day's bar as complete and starts the next day empty.</summary>
        private void B()
        {
            var completed = currentBar;
            currentBar = null;
            barCompleted?.Invoke(completed);
        }
    }

    internal sealed partial class TradeBarBuilder
    {
        /// <summary>Hands on the accumulated day's bar as complete; prints of that day are dropped from then on.</summary>
        private void A()
        {
            if (accumulator.Count > 0)
            {
                var completed = accumulator.A(symbol);
                lastCompletedDay = accumulator.Day;
                Volatile.Write(ref latestBar, completed);
                barCompleted?.Invoke(completed);
            }

            accumulator = default;
        }

        internal readonly partial record struct BarAccumulator
        {
            /// <summary>The day's bar of what was accumulated.</summary>
            internal Bar A(Symbol symbol)
                => new(symbol, DateTime.SpecifyKind(Day, DateTimeKind.Utc), Open, High, Low, Close, Volume, Timeframe.Daily, Count, null, null, VolumeScale == 0L ? 1L : VolumeScale);
        }
    }
}
