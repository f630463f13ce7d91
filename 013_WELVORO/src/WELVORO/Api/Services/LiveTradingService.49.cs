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
    /// actions and the k and M buttons are never added for them.
    /// </summary>
    private static List<LiveSessionActionButtonDto> BuildActionButtons(LiveSessionEntry session)
    {
        ButtonListFilter buttonFilter = new() { A = session };
        if (session.IsRemote)
        {
            return session.RemoteManualActions
                .Select(DelegateCache.SessionActionButtonPassthrough ?? (DelegateCache.SessionActionButtonPassthrough = new(DelegateCache.CachedPredicates.wyq)))
                .ToList();
        }

        List<LiveSessionActionButtonDto> result = ActionButtonsLive.Where(buttonFilter.yan).ToList();
        ILiveManualActionAlgorithm manualActionAlgorithm = session.Algorithm as
            ILiveManualActionAlgorithm;
        if (manualActionAlgorithm != null)
        {
            foreach (LiveManualActionDefinition manualAction in manualActionAlgorithm.ManualActions)
            {
                ManualActionEntry manualEntry = new() { A = manualAction };
                // An algorithm action is skipped when any button already in the list satisfies
                // yao, so buttons added earlier take precedence.
                if (result.Any(manualEntry.yao))
                {
                    continue;
                }

                result.Add(new()
                {
                    ActionId = manualEntry.A.ActionId,
                    Label = manualEntry.A.Label,
                    Description = manualEntry.A.Description
                });
            }
        }

        // Paused buttons are appended only when Bl holds, and one that yap matches against an
        // existing button is skipped.
        if (Bl(session))
        {
            foreach (LiveSessionActionButtonDto visualizationAction in ActionButtonsPaused)
            {
                ActionButtonEntry buttonEntry = new() { A = visualizationAction };
                if (result.Any(buttonEntry.yap))
                {
                    continue;
                }

                // The button whose id equals dNI is also dropped unless r holds for the session.
                if (buttonEntry.A.ActionId == Messages.ErrorText.dNI() && !r(session))
                {
                    continue;
                }

                result.Add(buttonEntry.A);
            }
        }

        // The k and M buttons come last and are added only when they are non-null.
        LiveSessionActionButtonDto sessionUiAction = k(session);
        if (sessionUiAction != null)
        {
            result.Add(sessionUiAction);
        }

        LiveSessionActionButtonDto dataSeriesDownloadAction = M(session);
        if (dataSeriesDownloadAction != null)
        {
            result.Add(dataSeriesDownloadAction);
        }

        return result;
    }

    private LiveSessionSnapshotResponse BuildSnapshot(LiveSessionEntry session, bool includeChartData)
    {
        // A session with an execution owner is reported entirely from the owner's state.
        LiveSessionEntry executionOwner = session.ExecutionOwner ?? session;
        SnapshotContext barContext = new() { A = executionOwner };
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
        // Chart bars and indicators are built before the gate is taken, so the lock is not held
        // during that work.
        if (includeChartData)
        {
            ChartContext chartContext = this.A(executionOwner, false, false, default(BarSeriesKey));
            recentBars = executionOwner.ChartSession.GetChartBars(executionOwner.IsRemote, chartContext.ChartSettings, executionOwner.MaxChartBars)
                .Select(barContext.yaq)
                .ToList();
            ChartIndicatorBuildResult indicatorResult = this.brokerGateway.a(chartContext, recentBars);
            indicators = indicatorResult.Series;
            // For a remote owner with no bars the unavailable list stays empty, whatever remote
            // list is stored.
            unavailableIndicators = executionOwner.IsRemote
                ? recentBars.Count == 0
                    ? new List<UnavailableChartIndicatorDto>()
                    : executionOwner.RemoteUnavailableChartIndicators.ToList()
                : indicatorResult.Unavailable;
        }

        // Positions, orders, counts, local orders and trades are read under one hold of
        // ExposureProjectionGate so they reflect the same moment; lockTaken ensures Exit runs only
        // when Enter acquired the lock.
        bool lockTaken = false;
        try
        {
            Monitor.Enter(executionOwner.ExposureProjectionGate, ref lockTaken);
            brokerObservation = executionOwner.RemoteBrokerObservation;
            positions = GetSortedPositions(executionOwner);
            orders = GetSortedOrders(executionOwner);
            // Remote owners report their own counts, which can differ from the number of rows
            // returned.
            openPositions = executionOwner.IsRemote ? executionOwner.OpenPositions : positions.Count;
            openOrders = executionOwner.IsRemote ? executionOwner.OpenOrders.Count : A(orders.AsEnumerable());
            // Stored remote rows take priority; only when they are null are rows flattened from
            // bO.
            localOrders =
                executionOwner.RemoteLocalOrderRows
                ?? bO(executionOwner).SelectMany(DelegateCache.KeyLocalOrderSequence ?? (DelegateCache.KeyLocalOrderSequence = new(DelegateCache.CachedPredicates.wys))).ToList();
            projectionTrades =
                executionOwner.RemoteTradeRows
                ?? bO(executionOwner).SelectMany(DelegateCache.KeyTradeSequenceAlt ?? (DelegateCache.KeyTradeSequenceAlt = new(DelegateCache.CachedPredicates.wyt))).ToList();
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(executionOwner.ExposureProjectionGate);
            }
        }

        (List<LivePositionDto> positions, List<LiveOrderDto> connectorOrders) projectedAccountRows =
            this.B(executionOwner, positions, orders);
        return new()
        {
            Session = this.A(executionOwner, positions, openPositions, openOrders),
            BrokerSnapshot = brokerObservation,
            Positions = A(projectedAccountRows.positions, brokerObservation),
            Orders = A(executionOwner, projectedAccountRows.connectorOrders),
            LocalOrders = localOrders
                .OrderByDescending(DelegateCache.LocalOrderTime ?? (DelegateCache.LocalOrderTime = new(DelegateCache.CachedPredicates.wyu)))
                .ToList(),
            Trades = projectionTrades
                .OrderByDescending(DelegateCache.TradeTime ?? (DelegateCache.TradeTime = new(DelegateCache.CachedPredicates.wyv)))
                .ThenByDescending(DelegateCache.TradeNumber ?? (DelegateCache.TradeNumber = new(DelegateCache.CachedPredicates.wyw)))
                .ToList(),
            RecentBars = recentBars,
            Indicators = indicators,
            UnavailableIndicators = unavailableIndicators
        };
    }

    private void ReconcilePositions(LiveSessionEntry session, ProtoOAReconcileRes response, string correlationId)
    {
        // When Bm fails, nothing from the response is applied; only the parameterless uio.A is
        // called.
        if (!Bm(session))
        {
            session.uio.A();
            return;
        }

        Dictionary<long, LivePositionDto> updatedPositions = new(response.Position.Count);
        foreach (ProtoOAPosition position in response.Position)
        {
            if (A(position))
            {
                continue;
            }

            LivePositionDto updated = this.A(session, position, correlationId, out ProtectionLevels _, false, null, null);
            if (updated != null)
            {
                // Keyed by PositionId, so a repeated id keeps the last result; null results and
                // positions for which A holds are left out.
                updatedPositions[position.PositionId] = updated;
            }
        }

        // The whole set is applied in one call, even when it is empty.
        session.uio.A(updatedPositions, null);
    }

    private List<LivePositionDto> GetSortedPositions(LiveSessionEntry session)
    {
        PositionFilter positionFilter = new() { A = this, yau = session };
        // Sources are checked in order: remote rows, uio when Bm holds, Br when @as holds, then
        // filtered uin.
        if (session.IsRemote)
        {
            return (session.RemotePositionRows ?? session.uin.Values.ToList())
                .OrderBy(DelegateCache.LivePositionTextB ?? (DelegateCache.LivePositionTextB = new(DelegateCache.CachedPredicates.wze)))
                .ThenBy(DelegateCache.LivePositionNumberEighth ?? (DelegateCache.LivePositionNumberEighth = new(DelegateCache.CachedPredicates.wzf)))
                .ToList();
        }

        if (Bm(session))
        {
            return session.uio.Values
                .OrderBy(DelegateCache.LivePositionTextC ?? (DelegateCache.LivePositionTextC = new(DelegateCache.CachedPredicates.wzg)))
                .ThenBy(DelegateCache.LivePositionNumberNinth ?? (DelegateCache.LivePositionNumberNinth = new(DelegateCache.CachedPredicates.wzh)))
                .ToList();
        }

        if (@as(session))
        {
            return Br(session);
        }

        return session.uin.Values.Where(positionFilter.yav)
            .OrderBy(DelegateCache.LivePositionTextD ?? (DelegateCache.LivePositionTextD = new(DelegateCache.CachedPredicates.wzi)))
            .ThenBy(DelegateCache.LivePositionNumberTenth ?? (DelegateCache.LivePositionNumberTenth = new(DelegateCache.CachedPredicates.wzj)))
            .ToList();
    }

    /// <summary>
    /// Returns true unless the order has a positive broker id, T accepts its source and Bq holds;
    /// only then is it looked up in uiy and uju.
    /// </summary>
    private bool IsOrderTracked(LiveSessionEntry session, LiveOrderDto order)
    {
        long? brokerOrderId = order.BrokerOrderId;
        if (!brokerOrderId.HasValue)
        {
            return true;
        }

        if (brokerOrderId.Value <= 0L)
        {
            return true;
        }

        if (!T(order.Source))
        {
            return true;
        }

        if (!Bq(session))
        {
            return true;
        }

        OrderLookup2 orderLookup = new();
        orderLookup.A = order.BrokerOrderId.Value;
        if (session.uiy.Values.Any(orderLookup.yba))
        {
            return true;
        }

        return session.uju.ContainsKey(orderLookup.A);
    }

    private void RegisterSymbolDigits(LiveSessionEntry session, long symbolId, int digits)
    {
        if (symbolId <= 0)
        {
            throw new InvalidDataException(Messages.ErrorText.dTN());
        }

        // Valid digits are 0 through 18; for example 19 or -1 throws.
        bool invalidDigits = digits < 0 || digits > 18;
        if (invalidDigits)
        {
            throw new InvalidDataException(
                $"{Messages.ErrorText.dPw()}{symbolId}{Messages.ErrorText.dTn()}{digits}{Messages.ErrorText.Bc()}");
        }

        // Both checks throw before this write, so rejected input changes neither map; a repeated
        // symbolId overwrites its entry.
        session.ukn[symbolId] = digits;
        // The shared state is updated only when the session has a non-blank key and a state exists
        // for it.
        if (string.IsNullOrWhiteSpace(session.SharedBrokerKey))
        {
            return;
        }

        if (sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out PositionKey sharedState))
        {
            sharedState.SymbolDigits[symbolId] = digits;
        }
    }
}
