using System;
using System.Collections.Generic;
using WELVORO.Core.MarketData;

namespace WELVORO.Data.OrderFlow
{
    /// <summary>
    /// Builds a <see cref="OrderFlowDepthBar"/> set from a stream of
    /// <see cref="DepthSnapshot"/>s by snapping each book's current bids and asks onto
    /// one bar per time step. Opens at most <c>maxBars</c> bars.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Each book's level prices are mapped to a cell by the <c>cellPrice</c> function. Several levels may
    /// land in the same cell — their sizes are summed, so the cell holds the total size of that band.
    /// Within a bar each cell keeps the largest total seen across the bar's books; the ask and bid close
    /// come from the bar's latest book.
    /// </para>
    /// <para>
    /// A bar is only ever added when its time step differs from the newest bar's, so a slightly older book
    /// arriving after a newer one can open a new bar — expects time-ordered input.
    /// </para>
    /// </remarks>
    public sealed class OrderFlowDepthMapBuilder
    {
        private readonly Func<DateTime, DateTime?> barOf;
        private readonly Func<decimal, decimal> cellPrice;
        private readonly int maxBars;

        /// <summary>
        /// Reuse across calls so a wide book does not reallocate every frame.
        /// </summary>
        private readonly Dictionary<decimal, decimal> bids = new();

        private readonly Dictionary<decimal, decimal> asks = new();
        private readonly List<OrderFlowDepthBar> bars = new();
        private long books;
        /// <summary>
        /// Starts at 1 and only grows through Math.Max, so it never falls below 1.
        /// </summary>
        private long sizeScale = 1;

        /// <param name="barOf">Maps a book's timestamp to its time step, or <c>null</c> to skip the book.</param>
        /// <param name="cellPrice">Maps a price to its cell key.</param>
        /// <param name="maxBars">How many bars may be opened at most.</param>
        public OrderFlowDepthMapBuilder(Func<DateTime, DateTime?> barOf, Func<decimal, decimal> cellPrice, int maxBars)
        {
            this.barOf = barOf;
            this.cellPrice = cellPrice;
            this.maxBars = maxBars;
        }

        /// <summary>The bars built so far, oldest first.</summary>
        public IReadOnlyList<OrderFlowDepthBar> Bars
        {
            get { return bars; }
        }

        /// <summary>The largest size scale seen across the books.</summary>
        public long SizeScale
        {
            get { return sizeScale; }
            private set { sizeScale = value; }
        }

        /// <summary>The number of books added so far.</summary>
        public long Books
        {
            get { return books; }
            private set { books = value; }
        }

        /// <summary>
        /// Adds one book, opening a new bar when its time step differs from the newest bar's and
        /// snapping the book's bids and asks onto that bar.
        /// </summary>
        /// <returns>
        /// <c>false</c> when the book carries no usable time step, or when it needs a new bar but
        /// <c>maxBars</c> bars are already held, so nothing was added; <c>true</c> otherwise.
        /// </returns>
        /// <param name="book">The book to add, already carrying its source's <c>SizeScale</c>.</param>
        public bool Add(DepthSnapshot book)
        {
            // The timestamp is Unix milliseconds, converted to UTC, so barOf always receives a UTC
            // time.
            DateTime now = DateTimeOffset.FromUnixTimeMilliseconds(book.TimestampUnixMilliseconds).UtcDateTime;
            DateTime? barTime = barOf(now);
            if (barTime == null) return false;

            DateTime barTimeValue = barTime.Value;
            OrderFlowDepthBar current = bars.Count > 0 && bars[bars.Count - 1].Time == barTimeValue ? bars[bars.Count - 1] : null;
            if (current == null)
            {
                // The cap applies only when a new bar is needed. A book for the newest bar is
                // still accepted once maxBars is reached.
                if (bars.Count >= maxBars) return false;
                current = new OrderFlowDepthBar { Time = barTimeValue };
                bars.Add(current);
            }

            // Counted only after a bar is found or opened, so rejected books never raise Books.
            Books = Books + 1;
            SizeScale = Math.Max(SizeScale, book.SizeScale);
            // Each book's sizes are divided by that book's own SizeScale, so books with different
            // scales meet in the same units. For example, size 2500 at scale 100 becomes 25.
            Aggregate(book.Bids, book.SizeScale, bids, current.Bids);
            Aggregate(book.Asks, book.SizeScale, asks, current.Asks);
            // Assumes index 0 is the best price. The last book wins, and an empty side resets its
            // close to null instead of keeping the earlier value.
            current.BidClose = book.Bids.Count > 0 ? book.Bids[0].Price : (decimal?)null;
            current.AskClose = book.Asks.Count > 0 ? book.Asks[0].Price : (decimal?)null;
            return true;
        }

        /// <summary>
        /// Sums a side's level sizes into one column, one cell per price range. Several levels may land in a
        /// cell (a band); they are summed, not reduced, so the cell reads as the band's total size. Each
        /// cell of the target keeps the larger of its current value and the new total.
        /// </summary>
        private void Aggregate(IReadOnlyList<DepthLevel> levels, long factor, Dictionary<decimal, decimal> scratch, SortedDictionary<decimal, decimal> target)
        {
            // Cleared first so totals from the previous book never carry into this one.
            scratch.Clear();
            foreach (var level in levels)
            {
                // Levels with zero or negative size are ignored.
                if (level.Size <= 0) continue;
                decimal cell = cellPrice(level.Price);
                // With levels 100.1 (size 3) and 100.4 (size 5) both mapped to cell 100 at factor
                // 1, the cell holds 8. A factor of 0 throws DivideByZeroException.
                scratch[cell] = scratch.GetValueOrDefault(cell) + level.Size / (decimal)factor; // sum a band, don't keep its largest level
            }
            foreach (var (cell, size) in scratch)
            {
                decimal existing;
                // Keeps the per-bar maximum. If one book gives a cell 8 and a later book gives it
                // 6, the cell stays at 8.
                if (!target.TryGetValue(cell, out existing) || size > existing) target[cell] = size;
            }
        }
    }
}
