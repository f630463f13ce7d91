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
    /// Returns the owner unchanged, one matching candidate, or null with an error set; a null
    /// result always carries an error.
    /// </summary>
    private LiveSessionEntry? ResolveStrategy(LiveSessionEntry owner, IReadOnlyDictionary<string, object> parameters, out string? error, out LivePositionDto? position, bool includeExecutionOwners = false, FilterContext? filterContext = null, string? requiredStrategyKey = null)
    {
        var search = new SearchContext();
        search.ykz = this;
        search.yla = requiredStrategyKey;
        error = null;
        position = null;
        // With no filter, no execution instruments and no request for execution owners, the owner
        // resolves to itself and the parameters are never read.
        if (filterContext == null && owner.ExecutionInstruments.IsEmpty && !includeExecutionOwners)
            return owner;

        var candidates = A(owner, parameters, out bool viaSymbol);
        if (candidates.Length == 0)
        {
            error = Localization.Messages.dvf();
            return null;
        }

        if (filterContext != null)
            return A(owner, candidates, parameters, filterContext, out position, out error);

        // The position filter applies when the parsed id is positive, or when any candidate
        // passes aL; otherwise the order filters below are used instead.
        if (TryGetLongParameter(parameters, out search.A, new string[] { Localization.Messages.BpP(), Localization.Messages.Cvb(), Localization.Messages.dmL(), Localization.Messages.BMm() })
            && (search.A > 0L || candidates.Any(aL)))
        {
            candidates = candidates.Where(search.ylc).ToArray();
        }
        else
        {
            var lookup = new LookupCriteria();
            lookup.yle = search;
            if (TryGetLongParameter(parameters, out lookup.A, new string[] { Localization.Messages.bhB() }))
                candidates = candidates.Where(lookup.ylg).ToArray();

            var query = new QueryCriteria();
            query.yli = lookup;
            // If this second order id is absent and the candidates were not found by symbol, the
            // owner is returned even when the first id already narrowed the list.
            if (TryGetLongParameter(parameters, out query.A, new string[] { Localization.Messages.BpO(), Localization.Messages.cde() }))
                candidates = candidates.Where(query.ylk).ToArray();
            else if (!viaSymbol)
                return owner;
        }

        if (candidates.Length == 1)
            return candidates[0];

        // Zero and several remaining candidates give different errors, so callers can tell no
        // match from an ambiguous one.
        error = candidates.Length == 0 ? Localization.Messages.dvg() : Localization.Messages.dvG();
        return null;
    }

    /// <summary>
    /// Returns true on the first rule that matches, so the order only affects cost, not the result.
    /// </summary>
    private bool OwnsPosition(LiveSessionEntry session, LivePositionDto position)
    {
        var lookup = new PositionLookup2();
        lookup.A = position;
        if (B(lookup.A.Comment, Localization.Messages.ZI(), session.Id))
            return true;
        // A blank strategy key is never tested against the comment.
        if (!string.IsNullOrWhiteSpace(session.StrategyKey) && B(lookup.A.Comment, Localization.Messages.JA(), session.StrategyKey))
            return true;
        if (IsPositionActive(session, lookup.A.PositionId))
            return true;

        var owners = GetPositionOwners(session, false);
        // A null owner map means there is no mapped owner, and the remaining checks still run.
        string? mappedOwner = owners == null
            ? null
            : ((IReadOnlyDictionary<long, string>)owners).GetValueOrDefault(lookup.A.PositionId);
        if (mappedOwner == session.Id)
            return true;

        if (GetSortedPositions(session).Any(lookup.ylx))
            return true;

        return session.ujy.ContainsKey(lookup.A.PositionId);
    }

    private void ProcessSpotUpdate(ControlItem item)
    {
        var state = new FeedProcessingState();
        state.ymi = item;
        state.A = state.ymi.Feed;
        var owner = state.A.ExecutionOwner ?? state.A;

        // Conversion rates are updated before the target lookup, so they still change when no
        // session takes this spot directly.
        foreach (var session in bO(owner).Where(new Func<LiveSessionEntry, bool>(state.ymk)))
            UpdateRiskConversionRate(session, state.ymi.Spot);

        state.a = bO(owner).FirstOrDefault(state.yml);
        if (state.a == null)
            return;

        var instrument = owner.AdditionalInstruments.FirstOrDefault(state.ymm);
        if (instrument != null)
            A(owner, instrument, state.ymi.Spot, true);
        else
            UpdateSpotTimestamp(state.a, state.ymi.Spot, true);
    }

    private bool ConnectSpotFeed(LiveSessionEntry session)
    {
        var setup = new GraphSpotSetup();
        setup.A = this;
        setup.a = session;
        setup.ymr = setup.a.ExecutionOwner ?? setup.a;

        if (RunsLocalEngine(setup.ymr)
            && setup.ymr.Request.ExecutionAccounts.Count == 0
            && setup.ymr.Request.DataFeeds.Count == 0
            && setup.ymr.Request.CurrencyConversionRoutes.Count == 0)
            return false;

        setup.yms = setup.a.MarketDataClient;
        // Keyed by market data client: a second call with the same client returns true without
        // attaching the handler again.
        if (!setup.ymr.GraphSpotClients.TryAdd(setup.yms, setup.a))
            return true;

        setup.a.A(new EventHandler<ProtoOASpotEvent>(setup.ymu));
        setup.yms.SpotEventReceived += setup.a.SpotHandler;

        // One channel and one draining task per owner; many clients write to it, but only that
        // task reads.
        if (setup.ymr.GraphSpotChannel == null)
        {
            setup.ymr.GraphSpotChannel = Channel.CreateUnbounded<ControlItem>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
            setup.ymr.GraphSpotTask = Task.Run(new Func<Task>(setup.ymt), CancellationToken.None);
        }

        return true;
    }

    private void BroadcastQuote(LiveSessionEntry session, ControlItem item)
    {
        var snapshot = new QuoteSnapshotContext();
        snapshot.A = item;
        // Captured once so a later change to the property cannot affect this call.
        var handler = WebSocketHandler;
        snapshot.ymy = snapshot.A.Spot;
        if (handler == null)
            return;

        var target = bO(session).FirstOrDefault(snapshot.ymz);
        if (target == null)
            return;
        if (!BY(target))
            return;
        if (!BE(target))
            return;
        // A quote missing its timestamp, bid or ask is dropped.
        if (!snapshot.ymy.HasTimestamp || !snapshot.ymy.HasBid || !snapshot.ymy.HasAsk)
            return;

        var bid = m(target, (long)snapshot.ymy.Bid);
        var ask = m(target, (long)snapshot.ymy.Ask);
        // Crossed quotes, or those with a zero or negative bid, are dropped; a bid of 1.1000 and
        // an ask of 1.1002 give a mid of 1.1001.
        if (bid <= 0m || ask < bid)
            return;

        if (!ShouldSampleQuoteBroadcast(ref target.AckCount, GetQuoteBroadcastInterval(sessions.Count)))
            return;

        // Not awaited, so the spot path never waits on client sends.
        _ = handler.BroadcastLiveQuoteAsync(
            target.Id,
            target.Symbol.ToString(),
            DateTimeOffset.FromUnixTimeMilliseconds(snapshot.ymy.Timestamp).UtcDateTime,
            bid,
            ask,
            (bid + ask) / 2m,
            MarketDepthService.GetQuoteFields(target.Id),
            false);
    }

    private void StartDataFeeds(LiveSessionEntry session)
    {
        var setup = new DataFeedSetup();
        setup.A = this;
        setup.yng = session;

        foreach (var feed in setup.yng.ApprovedDataFeeds.Values)
        {
            if (feed.SpotIngressChannel != null)
                y(feed);
        }

        foreach (var instrument in setup.yng.ExecutionInstruments.Values)
        {
            var run = new InstrumentRunContext();
            run.ynh = setup;
            run.A = instrument;
            if (run.A.MinuteBarChannel != null)
                run.A.MarketDataTask = Task.Run(new Func<Task>(run.yni), run.ynh.yng.Cts.Token);
        }
    }

    private void QueueHistoricalRepair(LiveVenueConnectionOptions options, string symbolText, Symbol symbol, Timeframe timeframe, string historicalAdjustmentMode, DateTime start, DateTime end)
    {
        var normalized = options.Normalize();
        if (!S(normalized.ProviderId))
            return;

        var accountKey = GetEndpointIdentity(BuildConnectionKey(normalized));
        // Overwrites any options stored earlier under the same account key.
        venueConnectionOptions[accountKey] = normalized;

        // Ticks, and seconds on this one provider, are repaired as ticks; other second frames stay
        // seconds; daily stays daily; everything else becomes minutes.
        var repairTimeframe = (normalized.ProviderId == Localization.Messages.Ff() && timeframe.IsSecond) || timeframe.IsTick
            ? Timeframe.Tick
            : timeframe.IsSecond
                ? Timeframe.Second
                : timeframe == Timeframe.Daily
                    ? Timeframe.Daily
                    : Timeframe.Minute;

        var endUtc = end.ToUniversalTime();
        if (a(timeframe))
        {
            endUtc = AlignTime(endUtc);
            // The end is never later than one minute before AlignTime(DateTime.UtcNow).
            var latestCompleted = AlignTime(DateTime.UtcNow).AddMinutes(-1d);
            if (endUtc > latestCompleted)
                endUtc = latestCompleted;
        }

        // An empty range queues nothing; an end equal to the start is still queued.
        if (endUtc < start.ToUniversalTime())
            return;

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
