/*
 * Prepares the exchange-rate sources of a live session's currency graph. While the session is
 * being prepared, each source buffers spot events from its market data feed. BuildBacktestConfig
 * combines the buffered quotes up to the start date with the graph's seed quotes and records the
 * last applied quote. ReplayBufferedEvents then stops buffering and replays only the newer events,
 * so it relies on BuildBacktestConfig having run first. MatchesPreviousRun accepts an added route
 * only when the previous run's stored request held an identical route declaration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Per-source limit on buffered spot events. Hitting it fails the whole source instead of
    /// dropping events.
    /// </summary>
    private const int MaxBufferedSpotEvents = 4096;

    /// <summary>
    /// Id is compared first. Symbols are normalized through the resolver before a case-insensitive
    /// compare, the feed id is compared case-insensitively, resolutions are normalized, and every
    /// other field must match exactly.
    /// </summary>
    private static bool IsSameRoute(LiveCurrencyConversionRouteRequest route, CurrencyConversionRouteDeclaration declaration)
    {
        if (route.Id != declaration.Id)
        {
            return false;
        }

        return route.FromCurrency == declaration.FromCurrency
            && route.ToCurrency == declaration.ToCurrency
            && route.Direction == declaration.Direction
            && route.InstrumentId == declaration.InstrumentId
            && TradingVenueSymbolResolver.NormalizeLookupSymbol(route.Symbol, route.DataFeedId, route.Symbol)
                .Equals(TradingVenueSymbolResolver.NormalizeLookupSymbol(declaration.Symbol, declaration.DataFeedId, declaration.Symbol), StringComparison.OrdinalIgnoreCase)
            && route.DataFeedId.Equals(declaration.DataFeedId, StringComparison.OrdinalIgnoreCase)
            && route.DataFeedAccountId == declaration.DataFeedAccountId
            && NormalizeResolution(route.SourceResolution) == NormalizeResolution(declaration.SourceResolution)
            && route.MaxQuoteAgeSeconds == declaration.MaxQuoteAgeSeconds;
    }

    /// <summary>
    /// Any missing piece gives false: the added-route source marker, a UTC timestamp, a declaration
    /// that still matches the route, a previous run, its request JSON, or a matching route inside
    /// that request.
    /// </summary>
    private bool MatchesPreviousRun(LiveSessionStartRequest request, LiveCurrencyConversionRouteRequest route)
    {
        if (route.Source != Localization.Messages.AddedRouteSource())
        {
            return false;
        }

        DateTime? addedAtUtc = route.AddedAtUtc;
        // Local or unspecified timestamps are rejected, not converted.
        if (!addedAtUtc.HasValue || addedAtUtc.GetValueOrDefault().Kind != DateTimeKind.Utc)
        {
            return false;
        }

        if (route.Declaration == null || !IsSameRoute(route, route.Declaration))
        {
            return false;
        }

        // The previous run is found by the fingerprint of this request and the venue resolved for
        // it.
        string previousRunId = TradeAuditStore.FindPreviousRun(ComputeSessionFingerprint(request, ResolveSessionVenue(request).Item1), null);
        string previousRequestJson = previousRunId != null
            ? TradeAuditStore.GetStrategyRunDetail(previousRunId, 1)?.StrategyRun.RequestJson
            : null;
        if (string.IsNullOrWhiteSpace(previousRequestJson))
        {
            return false;
        }

        LiveSessionStartRequest previousRequest = WelvoroJsonSerializer.Deserialize<LiveSessionStartRequest>(previousRequestJson, null);
        if (previousRequest == null)
        {
            return false;
        }

        // Previous routes are compared with the stored declaration, not with the route as
        // currently requested.
        return previousRequest.CurrencyConversionRoutes.Any(previousRoute => IsSameRoute(previousRoute, route.Declaration));
    }

    private static void BufferSpotEvent(CurrencySource source, ProtoOASpotEvent spot)
    {
        // The feed delivers spots for other symbols too, and those are ignored.
        if (spot.SymbolId != source.SymbolId)
        {
            return;
        }

        lock (source.Gate)
        {
            // Once ReplayBufferedEvents has cleared Buffering, late events are dropped here.
            if (!source.Buffering)
            {
                return;
            }

            try
            {
                // The exception is caught below and stored as PreparationError. It also faults
                // FirstQuote, so later BuildBacktestConfig and ReplayBufferedEvents calls throw.
                if (source.Buffered.Count >= MaxBufferedSpotEvents)
                {
                    throw new InvalidDataException(Localization.Messages.SpotBufferLimitExceeded());
                }

                source.Buffered.Add(spot.Clone());
                // The first buffered event that yields a seed tick completes FirstQuote. A null
                // tick leaves the wait open for a later event.
                if (!source.FirstQuote.Task.IsCompleted)
                {
                    Tick tick = CreateSeedTick(source, spot);
                    if (tick != null)
                    {
                        source.FirstQuote.TrySetResult(tick);
                    }
                }
            }
            catch (Exception ex)
            {
                source.PreparationError = ex;
                source.FirstQuote.TrySetException(ex);
            }
        }
    }

    /// <summary>
    /// Returns the config untouched when there is no graph. Otherwise it fills and returns the same
    /// instance.
    /// </summary>
    private BacktestConfig BuildBacktestConfig(LiveSessionEntry session, BacktestConfig config)
    {
        CurrencyGraph graph = session.CurrencyGraph;
        if (graph == null)
        {
            return config;
        }

        List<Tick> appliedQuotes = new List<Tick>();
        foreach (CurrencySource source in graph.Sources)
        {
            List<Tick> bufferedTicks = new List<Tick>();
            lock (source.Gate)
            {
                Exception preparationError = source.PreparationError;
                if (preparationError != null)
                {
                    throw new InvalidDataException(Localization.Messages.CurrencySourcePreparationFailed(), preparationError);
                }

                // Resets the accumulator so the buffered events are converted again from a fresh
                // state.
                source.Accumulator.Reset();
                // Timestamps are Unix milliseconds, and only events at or before the start date
                // are used, oldest first.
                foreach (ProtoOASpotEvent spot in source.Buffered
                    .Where(spot => DateTimeOffset.FromUnixTimeMilliseconds(spot.Timestamp).UtcDateTime <= config.StartDate)
                    .OrderBy(spot => spot.Timestamp))
                {
                    Tick tick = CreateSeedTick(source, spot);
                    if (tick != null)
                    {
                        bufferedTicks.Add(tick);
                    }
                }
            }

            // The series merges this symbol's seed quotes with the buffered ticks in timestamp
            // order.
            DerivedQuoteSeries series = new DerivedQuoteSeries(source.Instrument.Symbol, source.Instrument.DataResolution);
            foreach (Tick quote in graph.SeedQuotes
                .Where(quote => quote.Symbol == source.Instrument.Symbol)
                .Concat(bufferedTicks)
                .OrderBy(quote => quote.Timestamp))
            {
                series.AddTick(quote);
            }

            Tick lastQuote = series.Quotes.LastOrDefault()
                ?? throw new InvalidDataException(Localization.Messages.CurrencySourceWithoutQuotePrefix() + source.Instrument.InstrumentId + Localization.Messages.CurrencySourceWithoutQuoteSuffix());
            // The last quote must not lie after the start date.
            if (lastQuote.Timestamp > config.StartDate)
            {
                throw new InvalidDataException(Localization.Messages.SeedQuoteAfterStart());
            }

            foreach (CurrencyConversionRouteConfig route in graph.Routes
                .Where(route => string.Equals(route.InstrumentId, source.Instrument.InstrumentId, StringComparison.OrdinalIgnoreCase)))
            {
                // Example: start 10:00:05, last quote 09:59:50, MaxQuoteAge 10 s. The 15 s gap
                // exceeds the limit, so this throws unless IsQuoteGapCovered reports the gap as
                // covered.
                if (config.StartDate - lastQuote.Timestamp > route.MaxQuoteAge
                    && !IsQuoteGapCovered(source, lastQuote.Timestamp, config.StartDate, route.MaxQuoteAge))
                {
                    throw new InvalidDataException(Localization.Messages.RouteQuoteStalePrefix() + route.Id + Localization.Messages.RouteQuoteStaleSuffix());
                }
            }

            // ReplayBufferedEvents uses this as the boundary between quotes already applied and
            // quotes to replay.
            source.LastAppliedAt = lastQuote.Timestamp;
            appliedQuotes.AddRange(series.Quotes);
        }

        // SeedQuotes is replaced by the applied quotes of all sources, merged in timestamp order.
        graph.SeedQuotes.Clear();
        graph.SeedQuotes.AddRange(appliedQuotes.OrderBy(quote => quote.Timestamp));
        config.Symbols.AddRange(graph.Sources.Select(source => source.SymbolConfig));
        config.CurrencyConversionRoutes.AddRange(graph.Routes);
        graph.StartUtc = config.StartDate;
        return config;
    }

    private void ReplayBufferedEvents(LiveSessionEntry session, Action<ILiveBrokerClient, ProtoOASpotEvent> replay)
    {
        CurrencyGraph graph = session.CurrencyGraph;
        if (graph == null)
        {
            return;
        }

        foreach (CurrencySource source in graph.Sources)
        {
            lock (source.Gate)
            {
                Exception preparationError = source.PreparationError;
                if (preparationError != null)
                {
                    throw new InvalidDataException(Localization.Messages.CurrencySourcePreparationFailed(), preparationError);
                }

                // Buffering is switched off and the handler detached under the gate, so no event
                // can be buffered while the replay runs.
                source.Buffering = false;
                source.Feed.MarketDataClient.SpotEventReceived -= source.SeedHandler;
                // Only events after LastAppliedAt are replayed. If no quote was applied, every
                // buffered event is replayed.
                foreach (ProtoOASpotEvent spot in source.Buffered
                    .Where(spot => !source.LastAppliedAt.HasValue
                        || DateTimeOffset.FromUnixTimeMilliseconds(spot.Timestamp).UtcDateTime > source.LastAppliedAt.Value))
                {
                    replay(source.Feed.MarketDataClient, spot);
                }

                // The buffer is emptied once replayed, so no event is replayed twice.
                source.Buffered.Clear();
            }
        }
    }
}
