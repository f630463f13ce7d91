/*
 * Builds the data a live trading session reports: its action button list, a full snapshot,
 * position reconciliation from a broker reconcile response, and symbol digit registration.
 * BuildSnapshot reports through the session's execution owner and reads chart bars and indicators
 * before taking any lock. It then reads positions, orders, local orders, trades and the broker
 * observation while holding the owner's ExposureProjectionGate, and projects and sorts them after
 * the lock is released. GetSortedPositions chooses among remote, projected, engine and broker
 * position sources. RegisterSymbolDigits validates a digit count and records it on the session and
 * on shared broker state found by SharedBrokerKey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using Backtesting;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Remote sessions return only their remote manual actions; the local buttons, algorithm
    /// actions and the session-UI and data-series download buttons are never added for them.
    /// </summary>
    private static List<LiveSessionActionButtonDto> BuildActionButtons(LiveSessionEntry session)
    {
        // The filter captures the session so that its IsAvailable can serve as the Where predicate
        // for the local button list.
        ButtonListFilter buttonFilter = new() { Session = session };
        if (session.IsRemote)
        {
            // The passthrough delegate is built on first use, stored in DelegateCache and reused
            // on later calls.
            return session.RemoteManualActions
                .Select(DelegateCache.SessionActionButtonPassthrough ?? (DelegateCache.SessionActionButtonPassthrough = new(DelegateCache.CachedPredicates.ToActionButton)))
                .ToList();
        }

        // Local sessions start from ActionButtonsLive filtered by IsAvailable, and these keep
        // their order at the front of the list.
        List<LiveSessionActionButtonDto> result = ActionButtonsLive.Where(buttonFilter.IsAvailable).ToList();
        // Only algorithms that implement ILiveManualActionAlgorithm contribute actions; any other
        // algorithm leaves the list as filtered.
        ILiveManualActionAlgorithm manualActionAlgorithm = session.Algorithm as
            ILiveManualActionAlgorithm;
        if (manualActionAlgorithm != null)
        {
            foreach (LiveManualActionDefinition manualAction in manualActionAlgorithm.ManualActions)
            {
                ManualActionEntry manualEntry = new() { Action = manualAction };
                // An algorithm action is skipped when any button already in the list satisfies
                // MatchesAction, so buttons added earlier take precedence.
                if (result.Any(manualEntry.MatchesAction))
                {
                    continue;
                }

                // Each accepted action is appended to result, so it also takes part in the
                // MatchesAction check for every later algorithm action.
                result.Add(new()
                {
                    ActionId = manualEntry.Action.ActionId,
                    Label = manualEntry.Action.Label,
                    Description = manualEntry.Action.Description
                });
            }
        }

        // Paused buttons are appended only when RunsLocalEngine holds, and one that MatchesButton matches against an
        // existing button is skipped.
        if (RunsLocalEngine(session))
        {
            foreach (LiveSessionActionButtonDto visualizationAction in ActionButtonsPaused)
            {
                // The wrapper lets MatchesButton act as the Any predicate against buttons already
                // in the list.
                ActionButtonEntry buttonEntry = new() { Button = visualizationAction };
                if (result.Any(buttonEntry.MatchesButton))
                {
                    continue;
                }

                // The button whose id equals dNI is also dropped unless HasPositions holds for the session.
                if (buttonEntry.Button.ActionId == Messages.ErrorText.dNI() && !HasPositions(session))
                {
                    continue;
                }

                result.Add(buttonEntry.Button);
            }
        }

        // The session-UI and data-series download buttons come last and are added only when they are non-null.
        LiveSessionActionButtonDto sessionUiAction = GetSessionUiAction(session);
        if (sessionUiAction != null)
        {
            result.Add(sessionUiAction);
        }

        LiveSessionActionButtonDto dataSeriesDownloadAction = GetDataSeriesDownloadAction(session);
        if (dataSeriesDownloadAction != null)
        {
            result.Add(dataSeriesDownloadAction);
        }

        return result;
    }

    private LiveSessionSnapshotResponse BuildSnapshot(LiveSessionEntry session, bool includeChartData)
    {
        // A session that has an ExecutionOwner is reported through that owner, so all bars,
        // positions, orders and counts below come from the owner rather than the session passed
        // in.
        LiveSessionEntry executionOwner = session.ExecutionOwner ?? session;
        SnapshotContext barContext = new() { Session = executionOwner };
        // These three lists start empty, so a snapshot built without chart data carries empty
        // lists rather than nulls.
        List<BarDto> recentBars = [];
        List<ChartIndicatorSeriesDto> indicators = [];
        List<UnavailableChartIndicatorDto> unavailableIndicators = [];
        List<LivePositionDto> positions;
        List<LiveOrderDto> orders;
        List<LiveLocalOrderDto> localOrders;
        List<LiveTradeDto> projectionTrades;
        LiveBrokerSnapshotObservationDto brokerObservation;
        int openPositions;
        int openOrders;
        if (includeChartData)
        {
            ChartContext chartContext = this.CreateChartContext(executionOwner, false, false, default(BarSeriesKey));
            // Bars are fetched with the chart context's settings and the owner's MaxChartBars,
            // then mapped through barContext.ToChartBar.
            recentBars = executionOwner.ChartSession.GetChartBars(executionOwner.IsRemote, chartContext.ChartSettings, executionOwner.MaxChartBars)
                .Select(barContext.ToChartBar)
                .ToList();
            ChartIndicatorBuildResult indicatorResult = this.brokerGateway.a(chartContext, recentBars);
            indicators = indicatorResult.Series;
            // Remote owners use their stored RemoteUnavailableChartIndicators, but only when at
            // least one bar came back; with zero bars the list is empty. Local owners take the
            // Unavailable list from the indicator build result.
            unavailableIndicators = executionOwner.IsRemote
                ? recentBars.Count == 0
                    ? new List<UnavailableChartIndicatorDto>()
                    : executionOwner.RemoteUnavailableChartIndicators.ToList()
                : indicatorResult.Unavailable;
        }

        // Passing lockTaken by ref to Monitor.Enter lets the finally block call Exit only when the
        // lock was actually acquired.
        bool lockTaken = false;
        try
        {
            Monitor.Enter(executionOwner.ExposureProjectionGate, ref lockTaken);
            brokerObservation = executionOwner.RemoteBrokerObservation;
            positions = GetSortedPositions(executionOwner);
            orders = GetSortedOrders(executionOwner);
            // Remote owners report their stored OpenPositions and OpenOrders counts. Local owners
            // derive the counts from the lists just read: positions.Count for positions and
            // CountOpenOrders over the sorted orders.
            openPositions = executionOwner.IsRemote ? executionOwner.OpenPositions : positions.Count;
            openOrders = executionOwner.IsRemote ? executionOwner.OpenOrders.Count : CountOpenOrders(orders.AsEnumerable());
            // Stored remote rows take priority; only when they are null are rows flattened from
            // GetSessionAndViews.
            localOrders =
                executionOwner.RemoteLocalOrderRows
                ?? GetSessionAndViews(executionOwner).SelectMany(DelegateCache.SessionLocalOrders ?? (DelegateCache.SessionLocalOrders = new(DelegateCache.CachedPredicates.GetLocalOrders))).ToList();
            projectionTrades =
                executionOwner.RemoteTradeRows
                ?? GetSessionAndViews(executionOwner).SelectMany(DelegateCache.SessionTrades ?? (DelegateCache.SessionTrades = new(DelegateCache.CachedPredicates.GetTrades))).ToList();
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(executionOwner.ExposureProjectionGate);
            }
        }

        (List<LivePositionDto> positions, List<LiveOrderDto> connectorOrders) projectedAccountRows =
            this.ProjectAccountRows(executionOwner, positions, orders);
        // ProjectAccountRows runs after the lock is released and works on the lists read under it.
        // The status response receives the unprojected positions, while Positions holds the
        // projected rows passed through ApplyBrokerObservation. Local orders are sorted newest
        // first, and trades are sorted by descending entry time with ties broken by descending
        // trade id.
        return new()
        {
            Session = this.BuildStatusResponse(executionOwner, positions, openPositions, openOrders),
            BrokerSnapshot = brokerObservation,
            Positions = ApplyBrokerObservation(projectedAccountRows.positions, brokerObservation),
            Orders = ProjectOrders(executionOwner, projectedAccountRows.connectorOrders),
            LocalOrders = localOrders
                .OrderByDescending(DelegateCache.LocalOrderTime ?? (DelegateCache.LocalOrderTime = new(DelegateCache.CachedPredicates.GetLocalOrderTime)))
                .ToList(),
            Trades = projectionTrades
                .OrderByDescending(DelegateCache.TradeTime ?? (DelegateCache.TradeTime = new(DelegateCache.CachedPredicates.GetTradeEntryTime)))
                .ThenByDescending(DelegateCache.TradeId ?? (DelegateCache.TradeId = new(DelegateCache.CachedPredicates.GetTradeId)))
                .ToList(),
            RecentBars = recentBars,
            Indicators = indicators,
            UnavailableIndicators = unavailableIndicators
        };
    }

    private void ReconcilePositions(LiveSessionEntry session, ProtoOAReconcileRes response, string correlationId)
    {
        // When UsesProjectedPositions fails, nothing from the response is applied; only the parameterless OwnedPositionRows.ClearPositions is
        // called.
        if (!UsesProjectedPositions(session))
        {
            session.OwnedPositionRows.ClearPositions();
            return;
        }

        // The capacity is the response's position count, which is an upper bound because skipped
        // positions and null results are dropped.
        Dictionary<long, LivePositionDto> updatedPositions = new(response.Position.Count);
        foreach (ProtoOAPosition position in response.Position)
        {
            if (SkipsReconciledPosition(position))
            {
                continue;
            }

            // The correlation id is passed through to the conversion, and the protection levels it
            // produces are discarded.
            LivePositionDto updated = this.ToLivePosition(session, position, correlationId, out ProtectionLevels _, false, null, null);
            if (updated != null)
            {
                // Keyed by PositionId, so a repeated id keeps the last result; null results and
                // positions for which SkipsReconciledPosition holds are left out.
                updatedPositions[position.PositionId] = updated;
            }
        }

        // All conversions finish before this single call, so an exception thrown by ToLivePosition
        // leaves OwnedPositionRows unchanged.
        session.OwnedPositionRows.ReplacePositions(updatedPositions, null);
    }

    private List<LivePositionDto> GetSortedPositions(LiveSessionEntry session)
    {
        // positionFilter is used only by the final broker-row branch.
        PositionFilter positionFilter = new() { Service = this, Session = session };
        // Sources are checked in order: remote rows, OwnedPositionRows when UsesProjectedPositions holds, GetEnginePositions when KeepsOwnPositions holds, then
        // filtered BrokerPositionRows.
        if (session.IsRemote)
        {
            // When RemotePositionRows is null, a remote session falls back to all
            // BrokerPositionRows values without the IsOpenSessionPosition filter. Both sources are
            // sorted by symbol and then by id.
            return (session.RemotePositionRows ?? session.BrokerPositionRows.Values.ToList())
                .OrderBy(DelegateCache.RemotePositionSymbol ?? (DelegateCache.RemotePositionSymbol = new(DelegateCache.CachedPredicates.GetRemotePositionSymbol)))
                .ThenBy(DelegateCache.RemotePositionId ?? (DelegateCache.RemotePositionId = new(DelegateCache.CachedPredicates.GetRemotePositionId)))
                .ToList();
        }

        if (UsesProjectedPositions(session))
        {
            return session.OwnedPositionRows.Values
                .OrderBy(DelegateCache.ProjectedPositionSymbol ?? (DelegateCache.ProjectedPositionSymbol = new(DelegateCache.CachedPredicates.GetProjectedPositionSymbol)))
                .ThenBy(DelegateCache.ProjectedPositionId ?? (DelegateCache.ProjectedPositionId = new(DelegateCache.CachedPredicates.GetProjectedPositionId)))
                .ToList();
        }

        if (KeepsOwnPositions(session))
        {
            // Engine positions are returned as produced, without the symbol and id sort that the
            // other branches apply.
            return GetEnginePositions(session);
        }

        // Only broker rows that pass IsOpenSessionPosition for this session are kept.
        return session.BrokerPositionRows.Values.Where(positionFilter.IsOpenSessionPosition)
            .OrderBy(DelegateCache.SessionPositionSymbol ?? (DelegateCache.SessionPositionSymbol = new(DelegateCache.CachedPredicates.GetSessionPositionSymbol)))
            .ThenBy(DelegateCache.SessionPositionId ?? (DelegateCache.SessionPositionId = new(DelegateCache.CachedPredicates.GetSessionPositionId)))
            .ToList();
    }

    /// <summary>
    /// Returns true unless the order has a positive broker id, IsBrokerSource accepts its source and ChecksTrackedOrders holds;
    /// only then is it looked up in TrackedBrokerOrders and TrackedBrokerOrderIds.
    /// </summary>
    private bool IsOrderTracked(LiveSessionEntry session, LiveOrderDto order)
    {
        // For example, an order whose BrokerOrderId is null or 0 returns true at once, so an order
        // without a broker id always counts as tracked.
        long? brokerOrderId = order.BrokerOrderId;
        if (!brokerOrderId.HasValue)
        {
            return true;
        }

        if (brokerOrderId.Value <= 0L)
        {
            return true;
        }

        if (!IsBrokerSource(order.Source))
        {
            return true;
        }

        if (!ChecksTrackedOrders(session))
        {
            return true;
        }

        // The lookup holds the id so that MatchesOrderId can serve as the Any predicate. The
        // values of TrackedBrokerOrders are scanned first, and the keys of TrackedBrokerOrderIds
        // are checked only when that scan finds no match.
        BrokerOrderLookup orderLookup = new();
        orderLookup.OrderId = order.BrokerOrderId.Value;
        if (session.TrackedBrokerOrders.Values.Any(orderLookup.MatchesOrderId))
        {
            return true;
        }

        return session.TrackedBrokerOrderIds.ContainsKey(orderLookup.OrderId);
    }

    private void RegisterSymbolDigits(LiveSessionEntry session, long symbolId, int digits)
    {
        // A non-positive symbol id is rejected before anything is stored.
        if (symbolId <= 0)
        {
            throw new InvalidDataException(Messages.ErrorText.dTN());
        }

        // The accepted range is 0 to 18 inclusive; for example, 5 passes, while -1 or 19 throw
        // with a message that includes the symbol id and the digits.
        bool invalidDigits = digits < 0 || digits > 18;
        if (invalidDigits)
        {
            throw new InvalidDataException(
                $"{Messages.ErrorText.dPw()}{symbolId}{Messages.ErrorText.dTn()}{digits}{Messages.ErrorText.Bc()}");
        }

        // Any earlier value for this symbol is overwritten on the session before shared state is
        // touched.
        session.CheckedSymbolDigits[symbolId] = digits;
        // A session whose SharedBrokerKey is null, empty or whitespace records the digits only on
        // itself.
        if (string.IsNullOrWhiteSpace(session.SharedBrokerKey))
        {
            return;
        }

        // Only an existing shared entry is updated; no entry is created when the key is absent
        // from sharedBrokerStates.
        if (sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out PositionKey sharedState))
        {
            sharedState.SymbolDigits[symbolId] = digits;
        }
    }
}
