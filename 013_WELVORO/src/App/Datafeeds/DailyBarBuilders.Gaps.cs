using WELVORO.Api.Services;
using WELVORO.Core.Models;
using System;
using System.Threading;
using Bar = WELVORO.Core.Models.Bar;

namespace App.Datafeeds
{
    internal sealed partial class DailyBarBuilder
    {
        internal DailyBarBuilder(IChartSessionCalendar sessionCalendar, Action<Bar> barCompleted)
        {
            this.sessionCalendar = sessionCalendar;
            this.barCompleted = barCompleted;
        }

        public override Bar? WorkingBar => currentBar;

        /// <summary>Hands on the finished day's bar and starts the next day empty.</summary>
        private void CompleteDay()
        {
            Bar completed = currentBar;
            currentBar = null;
            barCompleted?.Invoke(completed);
        }
    }

    internal sealed partial class TradeBarBuilder
    {
        internal TradeBarBuilder(Symbol symbol, Action<Bar> barCompleted)
        {
            this.symbol = symbol;
            this.barCompleted = barCompleted;
        }

        public override Bar? WorkingBar => Volatile.Read(ref latestBar);

        /// <summary>Closes the accumulated day: it becomes the last completed day and its bar is handed on.</summary>
        private void CompleteDay()
        {
            Bar completed = accumulator.ToBar(symbol);
            lastCompletedDay = accumulator.Day;
            accumulator = default;
            Volatile.Write(ref latestBar, null);
            barCompleted?.Invoke(completed);
        }

        internal readonly partial record struct BarAccumulator
        {
            /// <summary>The day's bar, stamped with the day and counting the applied prints.</summary>
            internal Bar ToBar(Symbol symbol) =>
                new(symbol, Day, Open, High, Low, Close, Volume, Timeframe.Daily, Count, null, null, VolumeScale == 0L ? 1L : VolumeScale);
        }
    }
}
