/*
 * Attributes live positions and orders to the trading session that owns them, and summarizes what
 * each session owns. The broker's latest reconcile snapshot, shared under the session's broker
 * key, supplies label and comment metadata that live items may lack; BuildPositionMaps reads it
 * under the broker state's lock. GetOwnedLiveItems either projects a session's items directly or
 * splits them by symbol across its child sessions. ProjectLiveItems resolves an owner route for
 * each item and passes it to WithFleetOwner. GetOwnedPositionSummary and GetFleetPositions build
 * their results from these projections.
 */
using System.Collections.Concurrent;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Api.Models;
using WELVORO.CTrader;
using WELVORO.Data;
using WELVORO.Engine;
using WELVORO.Platform.Contracts;
using Serilog;
using WELVORO.Simulation;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Returns empty maps when the session has no shared broker key, the key has no broker state,
    /// or no reconcile has been recorded yet. Only the primary provider gets full position metadata
    /// from BuildPositionMeta. Other providers keep just the label and comment, with the remaining
    /// four fields null. Order metadata is keyed by the broker's order id.
    /// </summary>
    private (Dictionary<long, PositionMeta> Positions, Dictionary<long, (string Label, string Comment)> Orders) BuildPositionMaps(
        LiveSessionEntry session)
    {
        var positionMeta = new Dictionary<long, PositionMeta>();
        var orderMeta = new Dictionary<long, (string Label, string Comment)>();

        if (string.IsNullOrWhiteSpace(session.SharedBrokerKey)
            || !sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out var brokerState))
            return (positionMeta, orderMeta);

        bool isPrimaryProvider = string.Equals(
            brokerState.ProviderId, Localization.Messages.PrimaryProviderId(), StringComparison.Ordinal);

        // The snapshot is read and both maps are filled while holding the broker state's lock; the
        // maps themselves are new and are returned after the lock is released.
        lock (brokerState.stateLock)
        {
            var reconcile = brokerState.LastReconcile;
            if (reconcile == null)
                return (positionMeta, orderMeta);

            foreach (var position in reconcile.Position)
            {
                // Assignment by indexer means a repeated position id keeps the last entry instead
                // of throwing.
                positionMeta[position.PositionId] = isPrimaryProvider
                    ? BuildPositionMeta(position)
                    : new PositionMeta(
                        NormalizeText(position.TradeData?.Label),
                        NormalizeText(position.TradeData?.Comment),
                        null, null, null, null);
            }

            foreach (var order in reconcile.Order)
            {
                orderMeta[order.OrderId] = (
                    NormalizeText(order.TradeData?.Label),
                    NormalizeText(order.TradeData?.Comment));
            }
        }

        return (positionMeta, orderMeta);
    }

    /// <summary>
    /// Precedence runs as follows. A session that owns the whole account claims every order. Next,
    /// a broker-sourced order with a positive broker id goes to another session that tracks that
    /// id. Otherwise the first non-null result of comment, label-and-comment, then label lookup
    /// wins.
    /// </summary>
    private OrderRoute ResolveOrderOwner(
        LiveSessionEntry session,
        LiveOrderDto order,
        string label,
        string comment,
        string accountKey)
    {
        if (OwnsWholeAccount(session))
            return BuildSessionRoute(session);

        if (string.Equals(order.Source, Localization.Messages.BrokerOrderSource(), StringComparison.Ordinal)
            && order.BrokerOrderId is long brokerOrderId
            && brokerOrderId > 0)
        {
            // The asking session is excluded, so if only it tracks the id, resolution falls
            // through to the comment and label lookups.
            var owner = sessions.Values.FirstOrDefault(
                candidate => !ReferenceEquals(candidate, session)
                    && TracksBrokerOrder(candidate, accountKey, brokerOrderId));
            if (owner != null)
                return BuildSessionRoute(owner);
        }

        return ResolveOwnerFromComment(comment, accountKey)
            ?? ResolveOwnerFromLabelAndComment(label, comment)
            ?? ResolveOwnerFromLabel(label, accountKey);
    }

    private (List<LivePositionDto> Positions, List<LiveOrderDto> Orders) GetOwnedLiveItems(
        LiveSessionEntry session,
        IReadOnlyList<LivePositionDto> positions,
        IReadOnlyList<LiveOrderDto> orders)
    {
        // Items are projected directly when the session has an execution owner, is remote, or has
        // no execution instruments. Otherwise each child session gets the items whose symbol
        // matches its own.
        if (session.ExecutionOwner != null || session.IsRemote || session.ExecutionInstruments.IsEmpty)
            return ProjectLiveItems(session, positions, orders);

        var ownedPositions = new List<LivePositionDto>();
        var ownedOrders = new List<LiveOrderDto>();

        foreach (var child in GetChildSessions(session))
        {
            var childSymbol = GetSessionSymbol(child);
            // The symbol match ignores case. An item whose symbol matches no child is left out of
            // the result, and two children sharing a symbol would both project it.
            var projected = ProjectLiveItems(
                child,
                positions.Where(position => string.Equals(position.Symbol, childSymbol, StringComparison.OrdinalIgnoreCase)).ToList(),
                orders.Where(order => string.Equals(order.Symbol, childSymbol, StringComparison.OrdinalIgnoreCase)).ToList());
            ownedPositions.AddRange(projected.Positions);
            ownedOrders.AddRange(projected.Orders);
        }

        return (ownedPositions, ownedOrders);
    }

    private (List<LivePositionDto> Positions, List<LiveOrderDto> Orders) ProjectLiveItems(
        LiveSessionEntry session,
        IReadOnlyList<LivePositionDto> positions,
        IReadOnlyList<LiveOrderDto> orders)
    {
        var accountKey = GetAccountKey(session);

        // A remote session takes every item as its own without any metadata lookup; positions are
        // passed default metadata.
        if (session.IsRemote)
        {
            return (
                positions.Select(position =>
                {
                    var route = BuildSessionRoute(session);
                    return WithFleetOwner(position, position.Label, position.Comment,
                        new FleetOwnerInfo(route.Kind, route.Name, route.SessionId),
                        accountKey, GetSessionSymbol(session), GetSessionMode(session), default);
                }).ToList(),
                orders.Select(order =>
                {
                    var route = BuildSessionRoute(session);
                    return WithFleetOwner(order, order.Label, order.Comment,
                        new FleetOwnerInfo(route.Kind, route.Name, route.SessionId),
                        accountKey, GetSessionSymbol(session), GetSessionMode(session));
                }).ToList());
        }

        var (positionMeta, orderMeta) = BuildPositionMaps(session);
        var owners = GetPositionOwners(session, false);

        var projectedPositions = new List<LivePositionDto>(positions.Count);
        foreach (var position in positions)
        {
            // A missing id leaves meta at its default. The item's own label and comment take
            // priority, and metadata fills in only where they are null.
            positionMeta.TryGetValue(position.PositionId, out var meta);
            var label = position.Label ?? meta.Label;
            var comment = position.Comment ?? meta.Comment;
            var route = ResolvePositionOwner(session, position, label, comment, accountKey, owners, null);
            projectedPositions.Add(WithFleetOwner(position, label, comment,
                new FleetOwnerInfo(route.Kind, route.Name, route.SessionId),
                accountKey, GetSessionSymbol(session), GetSessionMode(session), meta));
        }

        var projectedOrders = new List<LiveOrderDto>(orders.Count);
        foreach (var order in orders)
        {
            (string Label, string Comment) meta = default;
            // Orders without a broker id keep default metadata, so only their own label and
            // comment are used.
            if (order.BrokerOrderId is long brokerOrderId)
                orderMeta.TryGetValue(brokerOrderId, out meta);

            var label = order.Label ?? meta.Label;
            var comment = order.Comment ?? meta.Comment;
            var route = ResolveOrderOwner(session, order, label, comment, accountKey);
            projectedOrders.Add(WithFleetOwner(order, label, comment,
                new FleetOwnerInfo(route.Kind, route.Name, route.SessionId),
                accountKey, GetSessionSymbol(session), GetSessionMode(session)));
        }

        return (projectedPositions, projectedOrders);
    }

    /// <summary>
    /// Uses the first source that applies, in this order: remote status, account-wide figures for a
    /// whole-account owner, the engine summary, and finally a count of positions resolved to this
    /// session. In that last case, running PnL is the closed PnL of closed trades plus the
    /// unrealized PnL of owned positions. For example, closed trades of 40 and -15 with owned
    /// positions at 10 and 5 unrealized give (2, 40).
    /// </summary>
    private (int? OpenPositions, decimal? RunningPnl) GetOwnedPositionSummary(
        LiveSessionEntry session,
        IReadOnlyList<LivePositionDto> positions,
        int accountOpenPositions,
        decimal? accountRunningPnl)
    {
        if (session.IsRemote)
            return (session.RemoteStatus?.OwnedOpenPositions, session.RemoteStatus?.OwnedRunningPnl);

        if (OwnsWholeAccount(session))
            return (accountOpenPositions, accountRunningPnl);

        if (HasEngineSummary(session))
            return GetEngineOwnedSummary(session);

        // An empty order list is passed because only positions are counted. Positions with no
        // owner, or an owner whose session id differs under ordinal comparison, are excluded.
        var ownedPositions = GetOwnedLiveItems(session, positions, Array.Empty<LiveOrderDto>()).Positions
            .Where(position => string.Equals(position.Owner?.SessionId, session.SessionId, StringComparison.Ordinal))
            .ToList();
        decimal closedPnl = session.TradesById.Values
            .Where(trade => trade.IsClosed)
            .Sum(trade => trade.ClosedPnl);

        return (ownedPositions.Count, closedPnl + ownedPositions.Sum(position => position.UnrealizedPnl));
    }

    public LiveFleetPositionsResponse GetFleetPositions(string mode, string? accountKey)
    {
        // A null, empty or whitespace key normalizes to null and is rejected with a 400.
        var normalizedAccountKey = string.IsNullOrWhiteSpace(accountKey)
            ? null
            : LiveAccountKey.Normalize(accountKey);
        if (normalizedAccountKey == null)
            throw new LiveFleetRequestException(400, "fleet_requires_account", "A fleet account is required.");

        // The return value of GetOpenPositions is discarded; the call is made before the fleet
        // response is built.
        GetOpenPositions(mode, includeCtid: false);
        var response = BuildFleetPositionsResponse();

        // Accounts and positions are kept only on an exact ordinal match with the normalized key,
        // so an unknown key yields empty lists rather than an error.
        var accounts = response.Accounts
            .Where(account => string.Equals(account.AccountKey, normalizedAccountKey, StringComparison.Ordinal))
            .ToList();

        var positions = response.Positions
            .Where(position => string.Equals(position.AccountKey, normalizedAccountKey, StringComparison.Ordinal))
            .ToList();

        PruneRetiredIbInstanceIfNeeded();

        // Stream id, revision and retrieval time come from the unfiltered response, while Count
        // reflects only the filtered positions.
        return new LiveFleetPositionsResponse
        {
            StreamId = response.StreamId,
            Revision = response.Revision,
            Accounts = accounts,
            Positions = positions,
            Count = positions.Count,
            RetrievedAtUtc = response.RetrievedAtUtc
        };
    }
}
