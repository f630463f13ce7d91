/*
 * Resolves which live session should handle an action or owns a position, and routes spot quotes
 * to trading sessions. ResolveStrategy narrows the candidates returned by GetActionStrategies by
 * position, local order or broker order id, and OwnsPosition tries a chain of ownership checks.
 * ConnectSpotFeed registers a session's market data client once per execution owner and lazily
 * creates that owner's unbounded channel and drain task. ProcessSpotUpdate and BroadcastQuote
 * apply a ControlItem's spot to risk conversion rates, spot timestamps and WebSocket quotes.
 * StartDataFeeds launches ingress and minute-bar drain tasks, and QueueHistoricalRepair enqueues a
 * backfill request whose end is clamped.
 */
using System.Threading.Channels;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Returns one session, or null with error set. With no filter context, no execution
    /// instruments and includeExecutionOwners false, the owner is returned without reading
    /// parameters. Otherwise the candidate list must end with exactly one entry: none yields dvg
    /// and several yield dvG.
    /// </summary>
    private LiveSessionEntry? ResolveStrategy(LiveSessionEntry owner, IReadOnlyDictionary<string, object> parameters, out string? error, out LivePositionDto? position, bool includeExecutionOwners = false, FilterContext? filterContext = null, string? requiredStrategyKey = null)
    {
        var search = new SearchContext();
        search.Service = this;
        search.StrategyKey = requiredStrategyKey;
        error = null;
        position = null;
        if (filterContext == null && owner.ExecutionInstruments.IsEmpty && !includeExecutionOwners)
            return owner;

        // viaSymbol comes from GetActionStrategies and only matters when no broker order id is
        // supplied.
        var candidates = GetActionStrategies(owner, parameters, out bool viaSymbol);
        if (candidates.Length == 0)
        {
            error = Localization.Messages.dvf();
            return null;
        }

        // A filter context skips the id filters entirely, and FindPositionHolder supplies both the
        // position and the error.
        if (filterContext != null)
            return FindPositionHolder(owner, candidates, parameters, filterContext, out position, out error);

        // The position filter applies when the parsed id is positive, or when any candidate
        // passes TradesOnLiveBroker; otherwise the order filters below are used instead.
        if (TryGetLongParameter(parameters, out search.PositionId, new string[] { Localization.Messages.BpP(), Localization.Messages.Cvb(), Localization.Messages.dmL(), Localization.Messages.BMm() })
            && (search.PositionId > 0L || candidates.Any(TradesOnLiveBroker)))
        {
            // Each filter replaces candidates, so an id that matches nothing leaves an empty
            // array. For example, three candidates filtered down to zero end with dvg, and
            // filtered down to one return that session.
            candidates = candidates.Where(search.HoldsPosition).ToArray();
        }
        else
        {
            var lookup = new LookupCriteria();
            lookup.Search = search;
            if (TryGetLongParameter(parameters, out lookup.OrderId, new string[] { Localization.Messages.bhB() }))
                candidates = candidates.Where(lookup.HoldsLocalOrder).ToArray();

            var query = new QueryCriteria();
            query.Lookup = lookup;
            // If this second order id is absent and the candidates were not found by symbol, the
            // owner is returned even when the first id already narrowed the list.
            if (TryGetLongParameter(parameters, out query.BrokerOrderId, new string[] { Localization.Messages.BpO(), Localization.Messages.cde() }))
                candidates = candidates.Where(query.HoldsBrokerOrder).ToArray();
            else if (!viaSymbol)
                return owner;
        }

        if (candidates.Length == 1)
            return candidates[0];

        error = candidates.Length == 0 ? Localization.Messages.dvg() : Localization.Messages.dvG();
        return null;
    }

    /// <summary>
    /// Tries the ownership signals in order and returns true at the first hit. These are a comment
    /// tag carrying the session id, a tag carrying the strategy key (checked only when the key is
    /// non-blank), an active position id, an owner-map entry equal to the session id, a matching
    /// sorted position, and finally a claimed position id. When there is no owner map, only that
    /// one check is skipped.
    /// </summary>
    private bool OwnsPosition(LiveSessionEntry session, LivePositionDto position)
    {
        var lookup = new OwnedPositionLookup();
        lookup.Position = position;
        if (HasCommentTag(lookup.Position.Comment, Localization.Messages.ZI(), session.Id))
            return true;
        if (!string.IsNullOrWhiteSpace(session.StrategyKey) && HasCommentTag(lookup.Position.Comment, Localization.Messages.JA(), session.StrategyKey))
            return true;
        if (IsPositionActive(session, lookup.Position.PositionId))
            return true;

        var owners = GetPositionOwners(session, false);
        string? mappedOwner = owners == null
            ? null
            : ((IReadOnlyDictionary<long, string>)owners).GetValueOrDefault(lookup.Position.PositionId);
        if (mappedOwner == session.Id)
            return true;

        if (GetSortedPositions(session).Any(lookup.IsSamePosition))
            return true;

        return session.ClaimedPositionIds.ContainsKey(lookup.Position.PositionId);
    }

    /// <summary>
    /// The execution owner, when present, is used so that the owner and all of its views are
    /// searched.
    /// </summary>
    private void ProcessSpotUpdate(ControlItem item)
    {
        var state = new FeedProcessingState();
        state.Item = item;
        state.Feed = state.Item.Feed;
        var owner = state.Feed.ExecutionOwner ?? state.Feed;

        // Conversion rates are updated before the quoted-session lookup, so they still change when
        // no session quotes this spot.
        foreach (var session in GetSessionAndViews(owner).Where(state.ConvertsRiskWith))
            UpdateRiskConversionRate(session, state.Item.Spot);

        state.QuotedSession = GetSessionAndViews(owner).FirstOrDefault(state.IsQuotedBy);
        if (state.QuotedSession == null)
            return;

        // A matching additional instrument takes precedence, and only one of the two timestamps is
        // updated per spot.
        var instrument = owner.AdditionalInstruments.FirstOrDefault(state.IsInstrumentQuotedBy);
        if (instrument != null)
            UpdateInstrumentSpotTimestamp(owner, instrument, state.Item.Spot, true);
        else
            UpdateSpotTimestamp(state.QuotedSession, state.Item.Spot, true);
    }

    /// <summary>
    /// Returns false only for a local-engine owner whose request has no execution accounts, data
    /// feeds or conversion routes. Otherwise it returns true, including when the client is already
    /// registered.
    /// </summary>
    private bool ConnectSpotFeed(LiveSessionEntry session)
    {
        var setup = new GraphSpotSetup();
        setup.Service = this;
        setup.Session = session;
        setup.Owner = setup.Session.ExecutionOwner ?? setup.Session;

        if (RunsLocalEngine(setup.Owner)
            && setup.Owner.Request.ExecutionAccounts.Count == 0
            && setup.Owner.Request.DataFeeds.Count == 0
            && setup.Owner.Request.CurrencyConversionRoutes.Count == 0)
            return false;

        setup.Client = setup.Session.MarketDataClient;
        // Keying by client means a second call with the same client returns before the handler is
        // attached again, so spot events are not delivered twice.
        if (!setup.Owner.GraphSpotClients.TryAdd(setup.Client, setup.Session))
            return true;

        // The delegate is stored on the session first, so the same instance that is subscribed
        // stays reachable through SpotHandler.
        setup.Session.SetSpotHandler(setup.OnSpot);
        setup.Client.SpotEventReceived += setup.Session.SpotHandler;

        // The owner gets one channel and one drain task. Several client handlers may write to it,
        // hence SingleWriter false, and the single drain task is its only reader. The task is
        // started with CancellationToken.None.
        if (setup.Owner.GraphSpotChannel == null)
        {
            setup.Owner.GraphSpotChannel = Channel.CreateUnbounded<ControlItem>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
            setup.Owner.GraphSpotTask = Task.Run(new Func<Task>(setup.DrainGraphSpotsAsync), CancellationToken.None);
        }

        return true;
    }

    /// <summary>
    /// Each guard returns silently. It stops when there is no handler or quoting session, when
    /// broadcasting is off, when there are no listeners, or when the timestamp, bid or ask is
    /// missing.
    /// </summary>
    private void BroadcastQuote(LiveSessionEntry session, ControlItem item)
    {
        var snapshot = new QuoteSnapshotContext();
        snapshot.Item = item;
        var handler = WebSocketHandler;
        snapshot.Spot = snapshot.Item.Spot;
        if (handler == null)
            return;

        var target = GetSessionAndViews(session).FirstOrDefault(snapshot.IsQuotedBy);
        if (target == null)
            return;
        if (!BroadcastsQuotes(target))
            return;
        if (!HasQuoteListeners(target))
            return;
        if (!snapshot.Spot.HasTimestamp || !snapshot.Spot.HasBid || !snapshot.Spot.HasAsk)
            return;

        // Raw prices are converted per target. A crossed quote (ask below bid) or a non-positive
        // bid is dropped. For example, a bid of 1.1000 and an ask of 1.1002 give a mid of 1.1001.
        var bid = ToSpotPrice(target, (long)snapshot.Spot.Bid);
        var ask = ToSpotPrice(target, (long)snapshot.Spot.Ask);
        if (bid <= 0m || ask < bid)
            return;

        // target.AckCount is passed by ref as the sampling counter, and the interval is computed
        // from the total number of sessions.
        if (!ShouldSampleQuoteBroadcast(ref target.AckCount, GetQuoteBroadcastInterval(sessions.Count)))
            return;

        // The returned task is discarded, so a failed broadcast is not observed here.
        _ = handler.BroadcastLiveQuoteAsync(
            target.Id,
            target.Symbol.ToString(),
            DateTimeOffset.FromUnixTimeMilliseconds(snapshot.Spot.Timestamp).UtcDateTime,
            bid,
            ask,
            (bid + ask) / 2m,
            MarketDepthService.GetQuoteFields(target.Id),
            false);
    }

    private void StartDataFeeds(LiveSessionEntry session)
    {
        var setup = new DataFeedSetup();
        setup.Service = this;
        setup.Session = session;

        // Ingress is started only for approved feeds that have a spot ingress channel.
        foreach (var feed in setup.Session.ApprovedDataFeeds.Values)
        {
            if (feed.SpotIngressChannel != null)
                StartSpotIngress(feed);
        }

        foreach (var instrument in setup.Session.ExecutionInstruments.Values)
        {
            // A fresh context on each iteration gives each task its own instrument. The minute-bar
            // drain is cancelled through the session's Cts.
            var run = new InstrumentRunContext();
            run.Setup = setup;
            run.Instrument = instrument;
            if (run.Instrument.MinuteBarChannel != null)
                run.Instrument.MarketDataTask = Task.Run(new Func<Task>(run.DrainMinuteBarsAsync), run.Setup.Session.Cts.Token);
        }
    }

    /// <summary>
    /// Providers that cannot repair history return first.
    /// </summary>
    private void QueueHistoricalRepair(LiveVenueConnectionOptions options, string symbolText, Symbol symbol, Timeframe timeframe, string historicalAdjustmentMode, DateTime start, DateTime end)
    {
        var normalized = options.Normalize();
        if (!CanRepairHistory(normalized.ProviderId))
            return;

        var accountKey = GetEndpointIdentity(BuildConnectionKey(normalized));
        // The normalized options are stored under the endpoint identity, overwriting any earlier
        // entry. This happens even if the request is later dropped for an empty range.
        venueConnectionOptions[accountKey] = normalized;

        // Tick timeframes, and second timeframes when the provider equals Ff, map to Tick. Other
        // second timeframes map to Second, and Daily stays Daily. Everything else, such as hourly,
        // becomes Minute.
        var repairTimeframe = (normalized.ProviderId == Localization.Messages.Ff() && timeframe.IsSecond) || timeframe.IsTick
            ? Timeframe.Tick
            : timeframe.IsSecond
                ? Timeframe.Second
                : timeframe == Timeframe.Daily
                    ? Timeframe.Daily
                    : Timeframe.Minute;

        var endUtc = end.ToUniversalTime();
        if (IsIntradayResolution(timeframe))
        {
            endUtc = AlignTime(endUtc);
            // The end is never later than one minute before AlignTime(DateTime.UtcNow).
            var latestCompleted = AlignTime(DateTime.UtcNow).AddMinutes(-1d);
            if (endUtc > latestCompleted)
                endUtc = latestCompleted;
        }

        // The clamped end may fall before the start, and then nothing is queued. For example, a
        // start of 10:05 with an end clamped to 10:03 enqueues nothing. An equal start and end is
        // still queued.
        if (endUtc < start.ToUniversalTime())
            return;

        // AccountKey and EndpointIdentity get the same value. ArchiveKey uses DateTime.MinValue
        // for both bounds, so it depends on the symbol, timeframe and options rather than on the
        // requested range.
        LazyMarketDataRepair.Value.Enqueue(new MarketDataRepairRequest
        {
            ProviderId = normalized.ProviderId,
            AccountKey = accountKey,
            EndpointIdentity = accountKey,
            AccountId = normalized.AccountId,
            CredentialCacheAccountId = normalized.CredentialCacheAccountId,
            AccountCode = normalized.AccountCode,
            ProfileId = normalized.ProfileId,
            IsDemo = normalized.IsDemo,
            EnableExtendedHours = normalized.EnableExtendedHours,
            HistoricalAdjustmentMode = historicalAdjustmentMode,
            ArchiveKey = GetEndpointIdentity(BuildCacheKey(symbolText, symbol, repairTimeframe, normalized, DateTime.MinValue, DateTime.MinValue)),
            Symbol = symbolText,
            HistoricalSymbol = symbol.ToString(),
            Resolution = repairTimeframe.IsTick
                ? Localization.Messages.Yj()
                : repairTimeframe.IsSecond
                    ? Localization.Messages.YK()
                    : repairTimeframe == Timeframe.Daily
                        ? Localization.Messages.Yl()
                        : Localization.Messages.Cm(),
            DataKind = repairTimeframe.IsTick ? Localization.Messages.mW() : Localization.Messages.Bz(),
            Feed = normalized.MarketDataFeed ?? Localization.Messages.cl(),
            SessionPolicy = normalized.EnableExtendedHours ? Localization.Messages.lE() : Localization.Messages.le(),
            StartUtc = start.ToUniversalTime(),
            EndUtc = endUtc
        });
    }
}
