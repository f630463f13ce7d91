using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.CTrader.Api;

namespace WELVORO.Api.Services;

/// <summary>
/// The closures and members of strategy resolution, the spot feed of the currency graph, quote
/// broadcasts, data-feed runs and history repair.
/// </summary>
public sealed partial class LiveTradingService
{
    /// <summary>
    /// The strategies an owner's action may address: its execution views trading the "symbol"
    /// parameter when one is named (viaSymbol), else the owner and all its execution views.
    /// </summary>
    private LiveSessionEntry[] GetActionStrategies(LiveSessionEntry owner, IReadOnlyDictionary<string, object> parameters, out bool viaSymbol)
    {
        var candidates = GetSessionAndViews(owner).ToArray();
        var symbol = parameters.TryGetValue("symbol", out var raw)
            ? raw switch
            {
                string text => text,
                JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
                _ => null,
            }
            : null;
        viaSymbol = !string.IsNullOrWhiteSpace(symbol);
        if (!viaSymbol)
            return candidates;

        var wanted = symbol!.Trim();
        return candidates
            .Where(candidate => string.Equals(GetSessionSymbol(candidate).Ticker, wanted, StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate.Request.Symbol, wanted, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <summary>The one candidate that holds a position the filter takes; no match and several matches give different errors.</summary>
    private static LiveSessionEntry? FindPositionHolder(
        LiveSessionEntry owner,
        LiveSessionEntry[] candidates,
        IReadOnlyDictionary<string, object> parameters,
        FilterContext filter,
        out LivePositionDto? position,
        out string? error)
    {
        var matches = candidates
            .SelectMany(candidate => GetSessionLivePositions(candidate).Where(filter.Position).Select(match => (candidate, match)))
            .ToList();
        if (matches.Count == 1)
        {
            position = matches[0].match;
            error = null;
            return matches[0].candidate;
        }

        position = null;
        error = matches.Count == 0 ? Localization.Messages.dvg() : Localization.Messages.dvG();
        return null;
    }

    /// <summary>
    /// The owners of a session's broker positions (position id to owning session id): its shared
    /// connection's map, else one kept per account; null when neither stands.
    /// </summary>
    private ConcurrentDictionary<long, string>? GetPositionOwners(LiveSessionEntry run, bool createIfMissing = true)
    {
        if (!string.IsNullOrWhiteSpace(run.SharedBrokerKey))
            return sharedBrokerStates.TryGetValue(run.SharedBrokerKey, out var sharedState) ? sharedState.BrokerPositionOwners : null;

        var account = GetAccountKey(run);
        if (string.IsNullOrWhiteSpace(account))
            return null;
        return createIfMissing
            ? PositionOwnersByBroker.GetOrAdd(account, static _ => new ConcurrentDictionary<long, string>())
            : PositionOwnersByBroker.TryGetValue(account, out var owners) ? owners : null;
    }

    /// <summary>The value of a "key:value" entry of a ';'-separated comment; the key ignores case and the first entry wins.</summary>
    private static bool TryParseCommentTag(string? comment, string key, out string value)
    {
        value = string.Empty;
        if (string.IsNullOrWhiteSpace(comment) || string.IsNullOrWhiteSpace(key))
            return false;

        foreach (var part in comment.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = part.IndexOf(':');
            if (separator <= 0 || separator == part.Length - 1)
                continue;
            if (string.Equals(part[..separator], key, StringComparison.OrdinalIgnoreCase))
            {
                value = part[(separator + 1)..];
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether the comment carries the tag key with exactly this value.</summary>
    private static bool HasCommentTag(string? comment, string key, string value)
        => TryParseCommentTag(comment, key, out var tagged) && string.Equals(tagged, value, StringComparison.Ordinal);

    /// <summary>Quotes are broadcast only for a running session.</summary>
    private static bool BroadcastsQuotes(LiveSessionEntry session) => session.Status == LiveSessionStatus.Running;

    /// <summary>... and only while a terminal listens.</summary>
    private bool HasQuoteListeners(LiveSessionEntry session) => HasLiveQuoteListeners(session);

    /// <summary>A spot price in the broker's relative units as a price.</summary>
    private static decimal ToSpotPrice(LiveSessionEntry session, long relativePrice) => CTraderClient.ConvertRelativePrice(relativePrice);

    /// <summary>History can be repaired for every venue but the simulated one.</summary>
    private static bool CanRepairHistory(string providerId)
    {
        var venueId = TradingVenueIds.Normalize(providerId);
        return !string.IsNullOrEmpty(venueId) && !TradingVenueIds.IsSimulation(venueId);
    }

    /// <summary>Drains a data feed's spot ingress into the spot updates of its owner.</summary>
    private void StartSpotIngress(LiveSessionEntry feed)
        => _ = Task.Run(async () =>
        {
            var reader = feed.SpotIngressChannel!.Reader;
            while (await reader.WaitToReadAsync(feed.Cts.Token).ConfigureAwait(false))
            {
                while (reader.TryRead(out var spot))
                    ProcessSpotUpdate(new ControlItem(feed, spot));
            }
        }, feed.Cts.Token);

    /// <summary>An additional instrument's minute bar, as a bar of its engine symbol, through the live bar path of its execution view.</summary>
    private static void ApplyInstrumentMinuteBar(LiveSessionEntry owner, AdditionalInstrument instrument, LiveBrokerMinuteBar bar)
    {
        var view = instrument.ExecutionView ?? owner;
        var symbol = instrument.EngineSymbol ?? GetEngineSymbol(view);
        var timestamp = DateTimeOffset.FromUnixTimeMilliseconds(bar.TimestampUnixMilliseconds).UtcDateTime;
        HandleLiveBar(
            view,
            new Bar(symbol, timestamp, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume, Timeframe.Minute, 0L, null, null, bar.VolumeScale),
            bar.TimestampUnixMilliseconds);
        instrument.LastProcessedMinuteBarTimestamp = timestamp;
    }

    /// <summary>What an action's strategy filter picks: a position the filter takes.</summary>
    private sealed class FilterContext
    {
        public required Func<LivePositionDto, bool> Position { get; init; }
    }

    /// <summary>The position filter of ResolveStrategy: the candidate holds position PositionId (and has the required strategy key).</summary>
    private sealed class SearchContext
    {
        public LiveTradingService Service = null!;
        public string? StrategyKey;
        public long PositionId;

        public bool HasStrategyKey(LiveSessionEntry candidate) => StrategyKey is null || string.Equals(candidate.StrategyKey, StrategyKey, StringComparison.Ordinal);

        public bool HoldsPosition(LiveSessionEntry candidate)
            => HasStrategyKey(candidate) && GetSessionLivePositions(candidate).Any(position => position.PositionId == PositionId);
    }

    /// <summary>The first order filter: the candidate holds local order OrderId.</summary>
    private sealed class LookupCriteria
    {
        public SearchContext Search = null!;
        public long OrderId;

        public bool HoldsLocalOrder(LiveSessionEntry candidate) => Search.HasStrategyKey(candidate) && candidate.Orders.ContainsKey(OrderId);
    }

    /// <summary>The second order filter: the candidate holds broker order BrokerOrderId.</summary>
    private sealed class QueryCriteria
    {
        public LookupCriteria Lookup = null!;
        public long BrokerOrderId;

        public bool HoldsBrokerOrder(LiveSessionEntry candidate)
            => Lookup.Search.HasStrategyKey(candidate) && candidate.Orders.Values.Any(order => order.BrokerOrderId == BrokerOrderId);
    }

    /// <summary>OwnsPosition's last test: the session lists position Position.</summary>
    private sealed class OwnedPositionLookup
    {
        public LivePositionDto Position = null!;

        public bool IsSamePosition(LivePositionDto position) => position.PositionId == Position.PositionId;
    }

    /// <summary>A spot from Feed: the sessions it converts risk for, the one it quotes and the added instrument it quotes.</summary>
    private sealed class FeedProcessingState
    {
        public ControlItem Item = null!;
        public LiveSessionEntry Feed = null!;
        public LiveSessionEntry? QuotedSession;

        public bool ConvertsRiskWith(LiveSessionEntry session)
            => session.RiskConversionSymbolId > 0 && session.RiskConversionSymbolId == Item.Spot.SymbolId;

        public bool IsQuotedBy(LiveSessionEntry session)
            => session.SymbolId == Item.Spot.SymbolId || session.BrokerSymbolId == Item.Spot.SymbolId;

        public bool IsInstrumentQuotedBy(AdditionalInstrument instrument)
            => instrument.SymbolId == Item.Spot.SymbolId || instrument.BrokerSymbolId == Item.Spot.SymbolId;
    }

    /// <summary>A session's spots into its owner's graph channel, and the one task that drains it.</summary>
    private sealed class GraphSpotSetup
    {
        public LiveTradingService Service = null!;
        public LiveSessionEntry Session = null!;
        public LiveSessionEntry Owner = null!;
        public ILiveBrokerClient Client = null!;

        public void OnSpot(object? sender, ProtoOASpotEvent spot) => Owner.GraphSpotChannel?.Writer.TryWrite(new ControlItem(Session, spot));

        public async Task DrainGraphSpotsAsync()
        {
            var reader = Owner.GraphSpotChannel!.Reader;
            while (await reader.WaitToReadAsync().ConfigureAwait(false))
            {
                while (reader.TryRead(out var item))
                    Service.ProcessSpotUpdate(item);
            }
        }
    }

    /// <summary>BroadcastQuote's spot and the session it quotes.</summary>
    private sealed class QuoteSnapshotContext
    {
        public ControlItem Item = null!;
        public ProtoOASpotEvent Spot = null!;

        public bool IsQuotedBy(LiveSessionEntry session) => session.SymbolId == Spot.SymbolId || session.BrokerSymbolId == Spot.SymbolId;
    }

    /// <summary>StartDataFeeds' service and session.</summary>
    private sealed class DataFeedSetup
    {
        public LiveTradingService Service = null!;
        public LiveSessionEntry Session = null!;
    }

    /// <summary>An added instrument's minute-bar run: it drains the instrument's channel until the session stops.</summary>
    private sealed class InstrumentRunContext
    {
        public DataFeedSetup Setup = null!;
        public AdditionalInstrument Instrument = null!;

        public async Task DrainMinuteBarsAsync()
        {
            var reader = Instrument.MinuteBarChannel!.Reader;
            var token = Setup.Session.Cts.Token;
            while (await reader.WaitToReadAsync(token).ConfigureAwait(false))
            {
                while (reader.TryRead(out var bar))
                    ApplyInstrumentMinuteBar(Setup.Session, Instrument, bar);
            }
        }
    }

    private sealed partial class LiveSessionEntry
    {
        /// <summary>The market-data clients whose spots this owner's graph takes, with the session each feeds.</summary>
        public ConcurrentDictionary<ILiveBrokerClient, LiveSessionEntry> GraphSpotClients { get; } = new();

        /// <summary>The handler this session attached to its market-data client's spots.</summary>
        public EventHandler<ProtoOASpotEvent>? SpotHandler { get; private set; }

        /// <summary>The task draining the graph channel.</summary>
        public Task? GraphSpotTask { get; set; }

        /// <summary>The spots a data feed has taken in and not yet processed.</summary>
        public Channel<ProtoOASpotEvent>? SpotIngressChannel { get; set; }

        public void SetSpotHandler(EventHandler<ProtoOASpotEvent> handler) => SpotHandler = handler;
    }
}
