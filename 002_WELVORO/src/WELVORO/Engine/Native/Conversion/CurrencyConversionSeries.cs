/*
 * Builds a sorted, deduplicated quote history for one conversion route and answers point-in-time
 * lookups against it. The constructor makes a first pass that checks every quote (UTC timestamp,
 * positive bid, ask not below bid, non-decreasing time) and counts distinct timestamps. It then
 * sizes three parallel arrays and fills them in a second pass, where a repeated timestamp
 * overwrites the earlier bid and ask. At binary-searches the tick array for the latest quote at or
 * before the observation time and rejects it if it is older than the allowed age.
 */
namespace WELVORO.Engine.Native.Conversion;

/// <summary>
/// Chronological quote history of one currency conversion route.
/// Quotes sharing a timestamp collapse to the last one supplied.
/// </summary>
internal sealed class CurrencyConversionSeries
{
    /// <summary>
    /// Parallel arrays: slot i of each describes the same quote. Ticks are strictly increasing
    /// after construction, which the Array.BinarySearch in At depends on.
    /// </summary>
    private readonly long[] _timestampTicks;
    private readonly decimal[] _bids;
    private readonly decimal[] _asks;

    public CurrencyConversionSeries(IReadOnlyList<CurrencyConversionQuote> observations)
    {
        ArgumentNullException.ThrowIfNull(observations, nameof(observations));

        // The first pass only validates and counts distinct timestamps, so the arrays can be
        // allocated at their exact size before any data is copied.
        int distinctCount = 0;
        bool hasPrevious = false;
        long previousTicks = 0L;

        for (int i = 0; i < observations.Count; i++)
        {
            CurrencyConversionQuote observation = observations[i];

            if (observation.Timestamp.Kind != DateTimeKind.Utc)
            {
                throw new InvalidDataException(
                        "Currency conversion quote timestamps must be UTC.");
            }

            if (observation.Bid <= 0m || observation.Ask < observation.Bid)
            {
                throw new InvalidDataException(
                        $"Currency conversion quote at {observation.Timestamp:O} "
                        + "must have a positive bid and an ask not below the bid.");
            }

            long ticks = observation.Timestamp.Ticks;

            // Only a decrease is rejected; equal ticks are allowed and later collapse into one
            // slot.
            if (hasPrevious && ticks < previousTicks)
            {
                throw new InvalidDataException(
                        "Currency conversion quotes must be in chronological order; "
                        + $"out-of-order quote at {observation.Timestamp:O}.");
            }

            // Example: ticks 5, 5, 7 give distinctCount 2.
            if (!hasPrevious || ticks != previousTicks)
            {
                distinctCount++;
            }

            previousTicks = ticks;
            hasPrevious = true;
        }

        // An empty input list reaches this point with a count of zero.
        if (distinctCount == 0)
        {
            throw new InvalidDataException(
                    "A currency conversion quote series must contain at least one quote.");
        }

        _timestampTicks = new long[distinctCount];
        _bids = new decimal[distinctCount];
        _asks = new decimal[distinctCount];

        int index = -1;

        for (int i = 0; i < observations.Count; i++)
        {
            CurrencyConversionQuote observation = observations[i];
            long ticks = observation.Timestamp.Ticks;

            // Input is sorted, so equal ticks are adjacent and comparing against the last written
            // slot is enough. For ticks 5, 5, 7 the index goes 0, 0, 1, and slot 0 keeps the
            // second quote's bid and ask.
            if (index < 0 || _timestampTicks[index] != ticks)
            {
                index++;
                _timestampTicks[index] = ticks;
            }

            _bids[index] = observation.Bid;
            _asks[index] = observation.Ask;
        }
    }

    public CurrencyConversionQuote At(
        DateTime observationTimeUtc,
        TimeSpan maxQuoteAge,
        string routeId)
    {
        if (observationTimeUtc.Kind != DateTimeKind.Utc)
        {
            throw new InvalidOperationException(
                    "Currency conversion observation time must be UTC.");
        }

        // On an exact match this returns that index. Otherwise it returns the bitwise complement
        // of the index of the first larger tick.
        int index = Array.BinarySearch(_timestampTicks, observationTimeUtc.Ticks);

        if (index < 0)
        {
            // This turns the complement into the last tick below the target. Example: with ticks
            // [10, 20], searching 15 returns ~1 (-2), and ~(-2) - 1 = 0 selects the quote at 10.
            // Searching 5 returns ~0, giving -1, which the next check rejects.
            index = ~index - 1;
        }

        if (index < 0)
        {
            throw new InvalidOperationException(
                    $"Currency conversion route '{routeId}' has no quote at or before "
                    + $"{observationTimeUtc:O}.");
        }

        DateTime quoteTimeUtc = new(_timestampTicks[index], DateTimeKind.Utc);
        TimeSpan age = observationTimeUtc - quoteTimeUtc;

        // The search only picks a tick at or below the observation time, so this check fires only
        // if that rule has been broken.
        if (age < TimeSpan.Zero)
        {
            throw new InvalidDataException(
                    "Currency conversion quote lies after the observation time.");
        }

        // An age exactly equal to maxQuoteAge is accepted; only a strictly greater age counts as
        // stale.
        if (age > maxQuoteAge)
        {
            throw new InvalidOperationException(
                    $"Currency conversion route '{routeId}' has a stale quote at {observationTimeUtc:O}: "
                    + $"latest quote at {quoteTimeUtc:O} is {age} old, exceeding the maximum of {maxQuoteAge}.");
        }

        // The returned timestamp is the quote's own time, not the observation time.
        return new CurrencyConversionQuote(quoteTimeUtc, _bids[index], _asks[index]);
    }
}
