using System.Runtime.CompilerServices;
using App.Memory;

namespace App.Memory
{
    internal interface IQuoteProvider
    {
        /// <summary>
        /// Returns the quote at the provided timestamp.
        /// </summary>
        Quote2? GetQuote(SimulatedSymbol instrument, DateTime barOpenTime);

        /// <summary>
        /// Returns the bar for the provided timestamp and timeframe.
        /// </summary>
        Bar2? GetTermQuote(SimulatedSymbol instrument, DateTime barOpenTime, TimeSpan timeframe);

        /// <summary>
        /// Streams quotes at one-second steps within a UTC range for a single instrument.
        /// </summary>
        IAsyncEnumerable<Quote2> StreamQuotes(
            SimulatedSymbol instrument,
            DateTime fromUtc,
            DateTime toUtc,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns the end of the supplied range as a UTC timestamp.
        /// </summary>
        IReadOnlyList<DateTime> GetExpiryDates(
            IReadOnlyCollection<SimulatedSymbol> instruments,
            DateTime fromExclusive,
            DateTime toInclusive);

        /// <summary>
        /// Returns the timestamp one second after the provided time.
        /// </summary>
        DateTime? GetNextExpiry(IReadOnlyCollection<SimulatedSymbol> instruments, DateTime afterUtc);

        /// <summary>
        /// Loads the quotes of a UTC range ahead of the reads that follow.
        /// </summary>
        void RefreshQuotes(SimulatedSymbol instrument, DateTime fromUtc, DateTime toUtc);
    }
}

namespace App.Marketdata
{
    internal sealed class PriceQuoteProvider : IQuoteProvider
    {
        private readonly SyntheticPriceGenerator _priceEngine;

        public PriceQuoteProvider(SyntheticPriceGenerator priceEngine)
        {
            // Rejecting null here lets every member call the engine without a check.
            _priceEngine = priceEngine ?? throw new ArgumentNullException(nameof(priceEngine));
        }

        public Quote2? GetQuote(SimulatedSymbol instrument, DateTime barOpenTime)
        {
            return _priceEngine.BuildQuote(instrument, barOpenTime);
        }

        public Bar2? GetTermQuote(SimulatedSymbol instrument, DateTime barOpenTime, TimeSpan timeframe)
        {
            return _priceEngine.BuildBar(instrument, barOpenTime, timeframe);
        }

        public async IAsyncEnumerable<Quote2> StreamQuotes(
            SimulatedSymbol instrument,
            DateTime fromUtc,
            DateTime toUtc,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // SpecifyKind only relabels the Kind and never converts, so a local time keeps its
            // clock value and is just marked as UTC.
            DateTime cursor = DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc);
            DateTime end = DateTime.SpecifyKind(toUtc, DateTimeKind.Utc);

            // The end is exclusive, so nothing is yielded when fromUtc is at or after toUtc. From
            // 10:00:00 to 10:00:03 yields 10:00:00, 10:00:01 and 10:00:02.
            while (cursor < end)
            {
                // Cancellation is checked before each quote is built, so a cancelled token stops
                // the stream before the next quote.
                cancellationToken.ThrowIfCancellationRequested();

                // Yield per iteration to avoid monopolizing the simulation thread.
                await Task.Yield();

                Quote2 bar = _priceEngine.BuildQuote(instrument, cursor);
                yield return bar;

                cursor = cursor.AddSeconds(1);
            }
        }

        public IReadOnlyList<DateTime> GetExpiryDates(
            IReadOnlyCollection<SimulatedSymbol> instruments,
            DateTime fromExclusive,
            DateTime toInclusive)
        {
            // Always exactly one entry: the window end relabelled as UTC.
            return [DateTime.SpecifyKind(toInclusive, DateTimeKind.Utc)];
        }

        public DateTime? GetNextExpiry(IReadOnlyCollection<SimulatedSymbol> instruments, DateTime afterUtc)
        {
            // Never null; it steps one second, matching the StreamQuotes cadence. 10:00:00 gives
            // 10:00:01.
            return DateTime.SpecifyKind(afterUtc, DateTimeKind.Utc).AddSeconds(1);
        }

        // Synthetic quotes are computed on demand, so there is nothing to load ahead.
        public void RefreshQuotes(SimulatedSymbol instrument, DateTime fromUtc, DateTime toUtc)
        {
        }
    }
}
