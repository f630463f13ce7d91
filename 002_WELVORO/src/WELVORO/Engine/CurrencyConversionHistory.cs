/*
 * Keeps a time-ordered buffer of bid/ask observations for each conversion symbol, and answers
 * conversions by finding the route for a currency pair and the newest observation at or before a
 * UTC time. Routes are indexed by ordered (from, to) pair. Buffers are indexed by symbol, so
 * routes on one symbol share a buffer whose retention is the fill lag plus the largest MaxQuoteAge
 * among those routes. Incoming ticks are validated and then appended or merged; while retention is
 * active, each insertion trims old observations. Resolve checks UTC, coverage against the latest
 * time, and staleness, tolerating a stale quote only when the market-hours callback reports the
 * market closed.
 */
using System.Diagnostics.CodeAnalysis;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;

namespace WELVORO.Engine;

/// <summary>Bounded retention of bid/ask observations for configured conversion routes.</summary>
internal sealed class CurrencyConversionHistory : C
{
    /// <summary>
    /// Keyed by ordered pair, so the reverse direction is a separate key; a second route for the
    /// same pair makes the constructor throw.
    /// </summary>
    private readonly Dictionary<(string, string), CurrencyConversionRouteConfig> _routesByPair = new();
    /// <summary>
    /// One buffer per symbol, shared by every route whose Symbol matches, for example both
    /// directions of one market.
    /// </summary>
    private readonly Dictionary<Symbol, RouteQuoteBuffer> _byRoute = new();
    /// <summary>
    /// Serves both as the furthest an evaluation may fall behind the latest time while retention is
    /// active, and as a component of every buffer's Retention.
    /// </summary>
    private readonly TimeSpan _maximumFillLag;
    private readonly Func<Symbol, DateTime, bool>? _isMarketOpen;
    private readonly Func<DateTime>? _currentTime;
    /// <summary>
    /// While false, Trim is never called, so buffers keep their full history.
    /// </summary>
    private bool _retentionActive;

    /// <summary>
    /// Defaults to a 24-hour lag, no market-hours callback and active retention.
    /// </summary>
    public CurrencyConversionHistory(IReadOnlyList<CurrencyConversionRouteConfig> routes)
        : this(routes, TimeSpan.FromHours(24), null, true)
    {
    }

    public CurrencyConversionHistory(
        IReadOnlyList<CurrencyConversionRouteConfig> routes,
        TimeSpan maximumFillLag,
        Func<Symbol, DateTime, bool>? isMarketOpen,
        bool retentionActive,
        Func<DateTime>? currentTime = null)
    {
        if (maximumFillLag <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumFillLag));
        }

        _maximumFillLag = maximumFillLag;
        _isMarketOpen = isMarketOpen;
        _retentionActive = retentionActive;
        _currentTime = currentTime;

        foreach (CurrencyConversionRouteConfig route in routes)
        {
            if (!_routesByPair.TryAdd((route.FromCurrency, route.ToCurrency), route))
            {
                throw new InvalidOperationException(
                    $"A conversion route already exists from {route.FromCurrency} to {route.ToCurrency}.");
            }
        }

        // Example: lag 24h with two routes on one symbol whose MaxQuoteAge values are 1h and 5m
        // gives Retention 25h. That covers the oldest allowed evaluation time plus the longest
        // permitted quote age.
        foreach (var group in routes.GroupBy(route => route.Symbol))
        {
            _byRoute.Add(group.Key, new RouteQuoteBuffer { Retention = maximumFillLag + group.Max(route => route.MaxQuoteAge) });
        }
    }

    /// <summary>Gets the count of retained observations across all routes.</summary>
    internal int RetainedObservationCount => _byRoute.Values.Sum(buffer => buffer.Count);

    /// <summary>
    /// Marks retention as active and purges historical-only retained observations once.
    /// </summary>
    public void ActivateRetention()
    {
        // Trims once here; after this, AddQuote and AddQuotes trim on every insertion.
        _retentionActive = true;
        foreach (var buffer in _byRoute.Values)
        {
            buffer.Trim();
        }
    }

    /// <summary>
    /// Returns a new instance and leaves this one unchanged; the constructor call throws if an
    /// added route repeats an existing pair.
    /// </summary>
    public CurrencyConversionHistory WithAdditionalRoutes(
        IReadOnlyList<CurrencyConversionRouteConfig> routes, IReadOnlyList<Tick> quotes)
    {
        var updated = new CurrencyConversionHistory(
            _routesByPair.Values.Concat(routes).ToArray(), _maximumFillLag, _isMarketOpen, _retentionActive, _currentTime);
        foreach (var (symbol, buffer) in _byRoute)
        {
            // Copies each existing buffer with the Retention recomputed by the new constructor,
            // which grows if an added route on that symbol has a longer MaxQuoteAge. Symbols that
            // appear only in the added routes keep the empty buffers the constructor built.
            updated._byRoute[symbol] = buffer.WithRetention(updated._byRoute[symbol].Retention);
        }

        // Added after the copy so that the new quotes merge in timestamp order with the
        // carried-over history.
        updated.AddQuotes(quotes);
        return updated;
    }

    public void AddQuotes(IReadOnlyList<Tick> quotes)
    {
        // Every tick is validated before any is stored, so one bad tick leaves all buffers
        // unchanged.
        foreach (var tick in quotes)
        {
            ValidateQuote(tick);
        }

        foreach (var group in quotes.GroupBy(tick => tick.Symbol))
        {
            var buffer = _byRoute[group.Key];
            // Merge sorts, so unlike AddQuote a batch may arrive out of order or before existing
            // observations.
            buffer.Merge(group.Select(tick => new b(
                tick.Timestamp, tick.BidPrice!.Value, tick.AskPrice!.Value)));
            if (_retentionActive)
            {
                buffer.Trim();
            }
        }
    }

    /// <summary>
    /// Passes allowClosedMarketQuote false, so a stale quote with a closed market raises the
    /// market-closed exception instead of being accepted. The callback then also checks the market
    /// at the time itself.
    /// </summary>
    public void VerifyMarketOpen(string fromCurrency, string toCurrency, DateTime time)
    {
        if (fromCurrency == toCurrency)
        {
            return;
        }

        (CurrencyConversionRouteConfig route, _) = Resolve(fromCurrency, toCurrency, time, allowClosedMarketQuote: false);
        // Comparing with false lets a missing callback pass.
        if (_isMarketOpen?.Invoke(route.Symbol, time) == false)
        {
            throw new LiveCurrencyMarketClosedException(
                $"Conversion route '{route.Id}' market-open verification required at {time:O}.");
        }
    }

    public void AddQuote(Tick quote)
    {
        ValidateQuote(quote);
        var buffer = _byRoute[quote.Symbol];
        // Add throws for a timestamp older than the last one and replaces the last entry when the
        // timestamp is equal.
        buffer.Add(new b(quote.Timestamp, quote.BidPrice!.Value, quote.AskPrice!.Value));
        if (_retentionActive)
        {
            buffer.Trim();
        }
    }

    private void ValidateQuote(Tick quote)
    {
        ArgumentNullException.ThrowIfNull(quote);
        // Local and Unspecified kinds are rejected even when the clock value would match UTC.
        if (quote.Timestamp.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException("Currency conversion quote timestamps must be UTC.", nameof(quote));
        }

        // Rejects non-BestBidAsk ticks, missing prices, a bid of zero or less, an ask below the
        // bid and symbols without a route; an ask equal to the bid passes.
        if (quote.TickType != TickType.BestBidAsk ||
            quote.BidPrice is not { } bid ||
            quote.AskPrice is not { } ask ||
            bid <= 0m ||
            ask < bid ||
            !_byRoute.ContainsKey(quote.Symbol))
        {
            throw new ArgumentException(
                $"Currency conversion quote for {quote.Symbol} requires a configured route and positive best bid/ask prices.",
                nameof(quote));
        }
    }

    /// <summary>Converts using the latest observation at or before the supplied UTC time.</summary>
    /// <param name="fromCurrency">Source currency.</param>
    /// <param name="toCurrency">Destination currency.</param>
    /// <param name="amount">Amount to convert.</param>
    /// <param name="time">Evaluation time in UTC.</param>
    /// <returns>Converted amount.</returns>
    public decimal Convert(string fromCurrency, string toCurrency, decimal amount, DateTime time)
    {
        // Identical codes skip route lookup and all time checks, so a non-UTC time is accepted
        // here.
        if (fromCurrency == toCurrency)
        {
            return amount;
        }

        (CurrencyConversionRouteConfig route, b observation) = Resolve(fromCurrency, toCurrency, time);
        // The boolean tells the native routine whether the route direction is QuoteToBase; the
        // arithmetic is done there.
        return NativeEngine.ConvertCurrencyAmount(
            amount, observation.Bid, observation.Ask, route.Direction == CurrencyConversionDirection.QuoteToBase);
    }

    /// <summary>Resolves one authoritative route-wide native conversion observation.</summary>
    public NativeCurrencyConversionObservation GetNativeObservation(string fromCurrency, string toCurrency, DateTime time)
    {
        if (fromCurrency == toCurrency)
        {
            return NativeCurrencyConversionObservation.IdentityRoute;
        }

        (CurrencyConversionRouteConfig route, b observation) = Resolve(fromCurrency, toCurrency, time);
        return new NativeCurrencyConversionObservation(
            observation.Bid,
            observation.Ask,
            route.Direction == CurrencyConversionDirection.QuoteToBase,
            false);
    }

    private (CurrencyConversionRouteConfig Route, b Observation) Resolve(
        string fromCurrency, string toCurrency, DateTime time, bool allowClosedMarketQuote = true)
    {
        if (time.Kind != DateTimeKind.Utc)
        {
            throw new InvalidOperationException(
                "Currency conversion evaluation timestamp must be UTC.");
        }

        if (!_routesByPair.TryGetValue((fromCurrency, toCurrency), out var route))
        {
            throw new InvalidOperationException(
                $"No currency conversion route is configured from {fromCurrency} to {toCurrency}.");
        }

        var buffer = _byRoute[route.Symbol];
        var latest = buffer.Latest;
        // The clock callback can move the coverage window past the newest observation, so coverage
        // keeps following time when quotes stop arriving.
        var observedTime = _currentTime?.Invoke();
        if (observedTime is { } currentObservedTime && currentObservedTime > latest)
        {
            latest = currentObservedTime;
        }

        // Example: lag 24h with latest Tuesday 10:00 rejects any time before Monday 10:00, since
        // trimming may have discarded the observations it needs. Skipped while retention is
        // inactive.
        if (_retentionActive && latest is { } latestTime && time < latestTime.Subtract(_maximumFillLag))
        {
            throw new InvalidOperationException(
                $"Currency conversion quote for {route.Id}, lag {_maximumFillLag}, at {time:O} is not covered. " +
                $"Latest retained observation is {latestTime:O}.");
        }

        // Throws when no retained observation is at or before the time.
        var observation = buffer.FindAtOrBefore(time, route);
        // Stale only when the age strictly exceeds MaxQuoteAge. Example: MaxQuoteAge 5m,
        // observation 12:00, time 12:06 is stale with expiry 12:05.
        if (time - observation.Timestamp > route.MaxQuoteAge)
        {
            DateTime expiry = observation.Timestamp.Add(route.MaxQuoteAge);
            // True only when a callback exists and reports the market closed both at the
            // evaluation time and at the expiry; without a callback it is false, so a stale quote
            // always throws.
            bool closedSinceExpiry = _isMarketOpen?.Invoke(route.Symbol, time) == false &&
                                     !_isMarketOpen(route.Symbol, expiry);
            if (!allowClosedMarketQuote && closedSinceExpiry)
            {
                throw new LiveCurrencyMarketClosedException(
                    $"Conversion route '{route.Id}' market-open verification required at {time:O}.");
            }

            // A stale quote while the market was open is an error; stale but closed at both points
            // returns the old observation.
            if (!closedSinceExpiry)
            {
                throw new InvalidOperationException(
                    $"Currency conversion quote for {route.Id} at {time:O} uses an observation from " +
                    $"{observation.Timestamp:O} older than {route.MaxQuoteAge}.");
            }
        }

        return (route, observation);
    }

    /// <summary>
    /// Observations live in a list whose logical start is _offset; entries before it are discarded
    /// lazily.
    /// </summary>
    private sealed class RouteQuoteBuffer
    {
        private readonly List<b> _observations = new();
        private int _offset;

        /// <summary>Gets the exact timestamp retention required for this route.</summary>
        public TimeSpan Retention { get; set; }

        /// <summary>Gets the count of observations after amortized prefix removal.</summary>
        public int Count => _observations.Count - _offset;

        /// <summary>Gets the most recent route observation, or null when none are retained.</summary>
        public DateTime? Latest => Count == 0 ? null : _observations[^1].Timestamp;

        /// <summary>Adds one validated observation in strictly increasing timestamp order.</summary>
        public void Add(b observation)
        {
            if (_observations.Count > 0)
            {
                // An equal timestamp overwrites the last entry, so the last write wins.
                if (observation.Timestamp == _observations[^1].Timestamp)
                {
                    _observations[^1] = observation;
                    return;
                }

                if (observation.Timestamp < _observations[^1].Timestamp)
                {
                    throw new InvalidDataException("Currency conversion history must be ordered by timestamp.");
                }
            }

            _observations.Add(observation);
        }

        public RouteQuoteBuffer WithRetention(TimeSpan retention)
        {
            var copy = new RouteQuoteBuffer { Retention = retention };
            // Copies only the live entries, so the copy starts with offset zero.
            copy._observations.AddRange(_observations.Skip(_offset));
            return copy;
        }

        /// <summary>Merges exact-route observations, keeping the last one for each timestamp.</summary>
        public void Merge(IEnumerable<b> observations)
        {
            // OrderBy is stable, so within one timestamp the existing entries precede the incoming
            // ones and Last picks the last incoming observation.
            var ordered = _observations
                .Skip(_offset)
                .Concat(observations)
                .OrderBy(observation => observation.Timestamp)
                .GroupBy(observation => observation.Timestamp)
                .Select(group => group.Last())
                .ToArray();
            _observations.Clear();
            _observations.AddRange(ordered);
            _offset = 0;
        }

        /// <summary>Drops observations no longer needed for any replayed or live-now evaluation.</summary>
        public void Trim()
        {
            // With fewer than two observations there is nothing that can be dropped.
            if (Count < 2)
            {
                return;
            }

            DateTime cutoff = _observations[^1].Timestamp.Subtract(Retention);
            // Advances only while the next entry is also at or before the cutoff, which keeps the
            // newest observation at or before the cutoff for lookups there. Example: Retention 25h
            // with newest 12:00 gives a cutoff of 11:00 the previous day; with entries 10:00,
            // 10:30 and 11:30 the offset stops at 10:30.
            while (_offset + 1 < _observations.Count &&
                   _observations[_offset + 1].Timestamp <= cutoff)
            {
                _offset++;
            }

            // Physically removes entries only when the offset exceeds 4096 and covers at least
            // half the list, which spreads the RemoveRange cost over many trims.
            if (_offset <= 4096 || _offset < _observations.Count / 2)
            {
                return;
            }

            _observations.RemoveRange(0, _offset);
            _offset = 0;
        }

        /// <summary>Returns the newest retained observation at or before the supplied UTC time.</summary>
        public b FindAtOrBefore(DateTime time, CurrencyConversionRouteConfig route)
        {
            // Binary search over the live range for the rightmost timestamp at or before the time.
            // It relies on the ascending order that Add and Merge maintain.
            int slotStart = _offset;
            int high = _observations.Count - 1;
            int match = -1;
            while (slotStart <= high)
            {
                int middle = slotStart + (high - slotStart) / 2;
                b observation = _observations[middle];
                if (observation.Timestamp <= time)
                {
                    match = middle;
                    slotStart = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }

            // The time precedes every retained observation.
            if (match < 0)
            {
                throw new InvalidOperationException(
                    $"Currency conversion quote for {route.Id} is missing at or before {time:O}.");
            }

            return _observations[match];
        }
    }
}
