using System.Collections.Concurrent;
using System.Globalization;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

/// <summary>
/// History coverage of the local minute files, spot quotes and order routes, fill-latency windows,
/// broker execution events, and authoritative deals and market-data faults.
/// </summary>
public sealed partial class LiveTradingService
{
    // History coverage of the local minute files.

    /// <summary>
    /// True when the minute file of the first data folder that holds one has no gap between the
    /// two dates that the gap classifier leaves unexplained.
    /// </summary>
    private bool HasContinuousCoverage(string symbol, string provider, DateTime dataStart, DateTime dataEnd)
        => !ScanForTimestampGaps(symbol, provider, dataStart, dataEnd, TimeSpan.FromMinutes(1));

    /// <summary>A gap longer than the threshold counts as filled when another data folder's file has no gap over it.</summary>
    private bool IsGapBackfilled(string symbol, string provider, BinaryBarReader.TimestampGap gap)
        => IsWindowBackfilled(symbol, provider, gap.PreviousUtc, gap.NextUtc);

    /// <summary>A grid-crossing gap: the window runs from the minute after the previous bar to just before the next.</summary>
    private bool IsGridGapBackfilled(string symbol, string provider, DateTime previousUtc, DateTime nextUtc)
        => IsWindowBackfilled(symbol, provider, previousUtc.AddMinutes(1), nextUtc.AddTicks(-1));

    /// <summary>A gap that crosses an expected bar: the window runs from the minute after the previous bar to the next.</summary>
    private bool IsCrossingGapBackfilled(string symbol, string provider, DateTime previousUtc, DateTime nextUtc)
        => IsWindowBackfilled(symbol, provider, previousUtc.AddMinutes(1), nextUtc);

    private bool IsWindowBackfilled(string symbol, string provider, DateTime fromUtc, DateTime toUtc)
    {
        // An empty window has nothing left to fill.
        if (toUtc <= fromUtc)
        {
            return true;
        }

        var normalizedSymbol = symbol.ToLowerInvariant();
        foreach (var dataSourceFolder in dataFileFolders)
        {
            var path = Path.Combine(
                TradingConfiguration.DataFolder,
                dataSourceFolder,
                provider,
                Messages.ErrorText.GapScanFolder(),
                normalizedSymbol + Messages.ErrorText.BarFileExtension());
            if (File.Exists(path)
                && BinaryBarReader.FindTimestampGapLongerThan(path, fromUtc, toUtc, TimeSpan.FromMinutes(1)) is null)
            {
                return true;
            }
        }

        return false;
    }

    // Spot quotes, currency conversion and order routes.

    /// <summary>
    /// The currency that an amount of the symbol is quoted in: the letters four to six of a
    /// currency-pair name (EURUSD or EUR/USD give USD); null when the name is no pair.
    /// </summary>
    private static string? ResolveAccountLabel(PositionKey shared, string? profileId, string? symbolName)
    {
        var letters = symbolName?.Replace("/", string.Empty, StringComparison.Ordinal).Trim();
        if (string.IsNullOrEmpty(letters) || letters.Length < 6 || !letters[..6].All(char.IsLetter))
        {
            return null;
        }

        return letters[3..6].ToUpperInvariant();
    }

    /// <summary>The amount in the target currency at the given rate (one unit of from buys rate units of to); null without a rate.</summary>
    private static decimal? ConvertAmount(decimal amount, string fromCurrency, string toCurrency, decimal? rate)
    {
        if (string.Equals(fromCurrency, toCurrency, StringComparison.OrdinalIgnoreCase))
        {
            return amount;
        }

        return rate is > 0m ? amount * rate.Value : null;
    }

    /// <summary>The sessions still running on the shared broker connection.</summary>
    private int CountActiveSessions(PositionKey shared)
        => GetActiveSessions().Count(session => IsBoundToSharedBroker(session, shared));

    /// <summary>
    /// The session's numeric broker account: the connected client's account when it has one,
    /// else the one the start request named.
    /// </summary>
    private static (long AccountId, string? AccountCode) ResolveAccountId(LiveSessionEntry session)
    {
        var clientAccountId = session.BrokerClient?.AccountId ?? 0L;
        return clientAccountId > 0
            ? (clientAccountId, session.Request?.AccountCode)
            : (session.Request?.AccountId ?? 0L, session.Request?.AccountCode);
    }

    /// <summary>A broker timestamp in Unix milliseconds as UTC; null when it is not positive or out of range.</summary>
    private static DateTime? ConvertUnixTimeToUtc(long unixMilliseconds)
    {
        if (unixMilliseconds <= 0 || unixMilliseconds > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
        {
            return null;
        }

        return DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds).UtcDateTime;
    }

    /// <summary>The price a position of the side closes at: a short buys back at the ask, a long sells at the bid.</summary>
    private static decimal ResolveDirectionalPrice(string side, decimal bid, decimal ask)
        => string.Equals(side, Resources.ProviderCatalog.ShortSide(), StringComparison.OrdinalIgnoreCase) ? ask : bid;

    /// <summary>Whether a tracked order's kind is a working order's: accepted, not filled, cancelled, rejected or expired.</summary>
    private static bool IsOrderActive(string? kind)
        => Enum.TryParse<ProtoOAOrderStatus>(kind, ignoreCase: true, out var status)
            && status == ProtoOAOrderStatus.OrderStatusAccepted;

    /// <summary>The route that names the session as an order's owner.</summary>
    private static OrderRoute BuildOrderRoute(LiveSessionEntry session)
        => new(Localization.Messages.dLA(), session.Request?.Algorithm, session.Id);

    /// <summary>The one running session whose id the order's comment carries (and that trades the symbol, when one is named).</summary>
    private OrderRoute? MatchOrderByComment(string? comment, string? symbolName)
        => string.IsNullOrWhiteSpace(comment)
            ? null
            : MatchSingleSession(session => comment.Contains(session.Id, StringComparison.Ordinal)
                && (string.IsNullOrWhiteSpace(symbolName) || string.Equals(GetSessionSymbol(session).Ticker, symbolName, StringComparison.OrdinalIgnoreCase)));

    /// <summary>The one running session that holds the local order whose id the owned label carries.</summary>
    private OrderRoute? MatchOrderByLabel(string? label, string? comment)
        => ParseLabelTradeId(label) is not { } localOrderId
            ? null
            : MatchSingleSession(session => session.TrackedOrders.ContainsKey(localOrderId)
                || session.LocalOrders.ContainsKey(localOrderId));

    /// <summary>
    /// The local order id of an owned composite label (the digits after the owned prefix, as in
    /// MS-12-Strategy); null for any other label.
    /// </summary>
    private static long? ParseLabelTradeId(string? label)
    {
        if (string.IsNullOrEmpty(label) || BrokerOrderLabelRules.RestAfterLocalOrderId(label) is null)
        {
            return null;
        }

        var prefixLength = BrokerOrderLabelRules.OwnedPrefixLength(label);
        var digits = label.AsSpan(prefixLength, label.IndexOf('-', prefixLength) - prefixLength);
        return long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0 ? id : null;
    }

    /// <summary>The one running session that trades the symbol, for an order with no label of its own.</summary>
    private OrderRoute? MatchOrderBySymbol(string? label, string? symbolName)
        => !string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(symbolName)
            ? null
            : MatchSingleSession(session => string.Equals(GetSessionSymbol(session).Ticker, symbolName, StringComparison.OrdinalIgnoreCase));

    private OrderRoute? MatchSingleSession(Func<LiveSessionEntry, bool> predicate)
    {
        var matches = GetActiveSessions().Where(predicate).Take(2).ToList();
        return matches.Count == 1 ? BuildOrderRoute(matches[0]) : null;
    }

    // Fill-latency windows and the lots a session may still allocate.

    private sealed partial class LiveSessionEntry
    {
        public object FillStateSync { get; } = new();
        public object AllocationGate { get; } = new();
        public bool IsApplyingFill { get; set; }
        public ConcurrentDictionary<long, decimal> InFlightFills { get; } = new();
        /// <summary>Position updates still queued for the session, by position id, with the time they were queued.</summary>
        public ConcurrentDictionary<long, DateTime> PendingPositionUpdates { get; } = new();
        public ConcurrentQueue<ProtoOAExecutionEvent> QueuedExecutionEvents { get; } = new();
        /// <summary>Broker protection orders' targets by order id: the sign of the protected side and its lots.</summary>
        public ConcurrentDictionary<long, (int Direction, decimal Quantity)> BrokerProtectionTargets { get; } = new();
    }

    /// <summary>The broker connection the session trades through, for the logs.</summary>
    private static string? GetBrokerKey(LiveSessionEntry session) => session.SharedBrokerKey;

    /// <summary>
    /// When the fill-latency window ends, the position's grant is released, so a later check
    /// inside no window treats the position's protection as due again.
    /// </summary>
    private static void ArmPositionFillProtection(LiveSessionEntry session, long positionId, TimeSpan remainingWindow)
        => _ = Task.Delay(remainingWindow, session.Cts.Token).ContinueWith(
            _ => session.RecentlyExemptedPositionIds.TryRemove(positionId, out int _),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnRanToCompletion,
            TaskScheduler.Default);

    /// <summary>The session and the execution views of its added instruments, each once.</summary>
    private static IEnumerable<LiveSessionEntry> EnumerateSessionAccountingGroups(LiveSessionEntry session)
    {
        yield return session;
        foreach (var view in session.ExecutionInstruments.Values
                     .Select(instrument => instrument.ExecutionView)
                     .Where(view => view is not null && !ReferenceEquals(view, session))
                     .Distinct())
        {
            yield return view!;
        }
    }

    /// <summary>A group on a shared broker connection counts only the allocation that the broker backs.</summary>
    private static bool RequiresBrokerBackedAllocation(LiveSessionEntry group)
        => !string.IsNullOrWhiteSpace(group.SharedBrokerKey);

    private static bool IsPositionUpdatePending(LiveSessionEntry group, long positionId)
        => group.PendingPositionUpdates.ContainsKey(positionId);

    /// <summary>The symbol the engine trades for the group.</summary>
    private static Symbol GetTargetSymbol(LiveSessionEntry group) => group.EngineSymbol ?? group.Symbol;

    private static decimal ToBrokerLots(LiveBrokerQuantityContract contract, decimal nativeQuantity)
        => contract.ConvertNativeToLots(nativeQuantity);

    /// <summary>The broker's net position of the session's symbol on its shared connection; null when none is known.</summary>
    private decimal? GetBrokerNetPositionLots(LiveSessionEntry session)
        => !string.IsNullOrWhiteSpace(session.SharedBrokerKey)
           && sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out var shared)
           && shared.AccountNetBySymbol.TryGetValue(session.BrokerSymbolId, out var net)
            ? net
            : null;

    /// <summary>The session's local order id of a broker order: a pending order's mapping, then a tracked or a known order.</summary>
    private static long? FindLocalOrderId(LiveSessionEntry session, long brokerOrderId)
    {
        if (brokerOrderId <= 0)
        {
            return null;
        }

        if (session.PendingOrderIdsByBrokerId.TryGetValue(brokerOrderId, out var pendingLocalId))
        {
            return pendingLocalId;
        }

        foreach (var (localId, tracked) in session.TrackedOrders)
        {
            if (tracked.CTraderOrderId == brokerOrderId || tracked.BrokerOrderId == brokerOrderId)
            {
                return localId;
            }
        }

        foreach (var (localId, order) in session.Orders)
        {
            if (order.BrokerOrderId == brokerOrderId)
            {
                return localId;
            }
        }

        return null;
    }

    // Broker execution events queued for the shared connection states.

    private int executionDrainScheduled;

    /// <summary>The symbol the session's engine keeps its positions under.</summary>
    private static Symbol GetLogicSymbol(LiveSessionEntry session) => session.EngineSymbol ?? session.Symbol;

    /// <summary>Filled, rejected, expired and cancelled orders are done.</summary>
    private static bool IsTerminal(ProtoOAOrder order)
        => order.OrderStatus is ProtoOAOrderStatus.OrderStatusFilled
            or ProtoOAOrderStatus.OrderStatusRejected
            or ProtoOAOrderStatus.OrderStatusExpired
            or ProtoOAOrderStatus.OrderStatusCancelled;

    /// <summary>A closing order's execution belongs to the position's close, which the deal path records.</summary>
    private static bool IsPositionLifecycleEvent(ProtoOAExecutionEvent executionEvent)
        => executionEvent.Order?.ClosingOrder == true;

    /// <summary>A position without volume carries only its protection (stop loss and take profit), no holding.</summary>
    private static bool IsProtectionProtoPosition(ProtoOAPosition? position)
        => position?.TradeData is not { Volume: > 0 };

    /// <summary>The connection's positions are read again from the broker: the seeded state and the last reconcile are dropped.</summary>
    private static void ResetPositionSubscription(PositionKey key)
    {
        lock (key.stateLock)
        {
            key.PositionStateSeeded = false;
            key.LastReconcileAtUtc = null;
        }
    }

    /// <summary>
    /// Applies the queued position and order events on the thread pool, one drain at a time; an
    /// event of an earlier recovery epoch than its connection's, or of a stopping connection, is
    /// dropped.
    /// </summary>
    private void ScheduleExecutionDrain()
    {
        if (Interlocked.Exchange(ref executionDrainScheduled, 1) == 1)
        {
            return;
        }

        _ = Task.Run(() =>
        {
            try
            {
                DrainExecutionQueues();
            }
            finally
            {
                Volatile.Write(ref executionDrainScheduled, 0);
            }

            // An event queued after the last dequeue but before the flag was cleared is drained now.
            if (!pendingPositions.IsEmpty || !orderUpdateQueue.IsEmpty)
            {
                ScheduleExecutionDrain();
            }
        });
    }

    private void DrainExecutionQueues()
    {
        while (pendingPositions.TryDequeue(out var item))
        {
            var (key, position, eventTime, recoveryEpoch, _) = item;
            var symbolId = position.TradeData?.SymbolId ?? 0;
            if (key.isStopping || symbolId <= 0)
            {
                continue;
            }

            lock (key.stateLock)
            {
                if (recoveryEpoch != key.RecoveryEpoch)
                {
                    continue;
                }

                if (position.PositionStatus == ProtoOAPositionStatus.PositionStatusOpen && position.TradeData!.Volume > 0)
                {
                    key.AccountPositionsBySymbol[symbolId] = position;
                    if (key.QuantityContracts.TryGetValue(symbolId, out var contract))
                    {
                        var lots = contract.ConvertTransportToLots(position.TradeData.Volume);
                        key.AccountNetBySymbol[symbolId] = position.TradeData.TradeSide == ProtoOATradeSide.Sell ? -lots : lots;
                    }
                }
                else
                {
                    key.AccountPositionsBySymbol.TryRemove(symbolId, out _);
                    key.AccountNetBySymbol.TryRemove(symbolId, out _);
                }
            }

            lastSeenByTarget[key] = eventTime;
        }

        while (orderUpdateQueue.TryDequeue(out var item))
        {
            var (key, order, _, eventTime, recoveryEpoch) = item;
            if (key.isStopping || recoveryEpoch != key.RecoveryEpoch)
            {
                continue;
            }

            // The sessions that track the broker order keep its status under its id.
            foreach (var session in GetActiveSessions().Where(session => IsBoundToSharedBroker(session, key)))
            {
                if (session.PendingOrderIdsByBrokerId.ContainsKey(order.OrderId)
                    || session.TrackedOrders.Values.Any(tracked => tracked.CTraderOrderId == order.OrderId))
                {
                    session.TrackedOrderKinds[order.OrderId] = order.OrderStatus.ToString();
                }
            }

            lastSeenByTarget[key] = eventTime;
        }
    }

    /// <summary>The connection's contract of the symbol follows the session's updated contract.</summary>
    private void RegisterSymbolQuantityContract(LiveSessionEntry session, long brokerSymbolId, LiveBrokerQuantityContract contract)
    {
        if (brokerSymbolId > 0
            && !string.IsNullOrWhiteSpace(session.SharedBrokerKey)
            && sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out var shared))
        {
            shared.QuantityContracts[brokerSymbolId] = contract;
        }
    }

    /// <summary>The algorithm's sizing grid takes the session's current contract (unit, lot, minimum, step and maximum).</summary>
    private static void RefreshQuantityConstraints(LiveSessionEntry session)
    {
        var contract = session.QuantityContract;
        session.Algorithm?.ConfigurePortfolioSizingGrid(contract.QuantityUnit, contract.UnitsPerLot, contract.MinimumQuantity, contract.QuantityStep, contract.MaximumQuantity);
    }

    /// <summary>
    /// The contract's first notice and expiration dates still ahead (UTC today or later), each as
    /// "FirstNotice:yyyy-MM-dd" or "Expiration:yyyy-MM-dd" in date order; null when none is known.
    /// </summary>
    private List<string>? BuildUpcomingFuturesEvents(LiveSessionEntry session, string symbol, DateOnly? expirationDate, MarketContext? market)
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var spec = TradingVenueIds.TryNormalize(session.BrokerVenueOptions?.ProviderId ?? session.Request?.BrokerId, out var providerId)
            ? WELVORO.Core.Futures.FuturesProductCatalog.CreateContractSpec(providerId, symbol, today)
            : null;
        var events = new List<(DateOnly Date, string Kind)>();
        if (spec?.FirstNoticeDate is { } firstNotice && firstNotice >= today)
        {
            events.Add((firstNotice, "FirstNotice"));
        }

        if ((expirationDate ?? spec?.ExpirationDate) is { } expiration && expiration >= today)
        {
            events.Add((expiration, "Expiration"));
        }

        return events.Count == 0
            ? null
            : events.OrderBy(item => item.Date)
                .Select(item => item.Kind + ":" + item.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                .ToList();
    }

    // Authoritative deals, market-data faults and their recovery, and chart bars.

    /// <summary>A market-data fault raised where the feed's recovery cannot go on.</summary>
    private sealed class MarketDataFaultException(LiveBrokerMarketDataFault fault, bool recoverable) : Exception(fault.Description)
    {
        public LiveBrokerMarketDataFault Fault { get; } = fault;
        public bool Recoverable { get; } = recoverable;
    }

    private sealed partial class LiveSessionEntry
    {
        /// <summary>Market closures between two observed opens that the session's calendar now knows, by their bounds, with the time they were recorded.</summary>
        public ConcurrentDictionary<(DateTime PreviousUtc, DateTime NextUtc), DateTime> ClassifiedMarketGaps { get; } = new();
        /// <summary>Gaps still waiting for recovered bars, by their bounds.</summary>
        public ConcurrentDictionary<(DateTime PreviousUtc, DateTime NextUtc), DateTime> UnrecoveredMarketGaps { get; } = new();
    }

    /// <summary>How long a closure that the session observed keeps the calendar from expecting bars inside it.</summary>
    private static readonly TimeSpan ObservedClosureValidity = TimeSpan.FromDays(7);

    /// <summary>The quantity contract of the broker symbol: the session's own for its symbol, else its connection's.</summary>
    private LiveBrokerQuantityContract GetLiveSymbolCatalog(LiveSessionEntry session, long symbolId)
    {
        if (symbolId != session.BrokerSymbolId
            && !string.IsNullOrWhiteSpace(session.SharedBrokerKey)
            && sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out var shared)
            && shared.QuantityContracts.TryGetValue(symbolId, out var contract))
        {
            return contract;
        }

        return session.QuantityContract;
    }

    /// <summary>
    /// A legacy close by symbol: a closing deal of the session's symbol, of positive lots, for a
    /// position the session does not hold open, whose order or position tag is the symbol or one
    /// of the strategy's parameter values.
    /// </summary>
    private static bool IsLegacySymbolicCloseExecution(
        ProtoOAExecutionEvent execution,
        long brokerSymbolId,
        decimal lots,
        string symbol,
        IEnumerable<string> parameterValues,
        bool positionHeldOpen)
    {
        var deal = execution.Deal;
        if (deal?.ClosePositionDetail is null || deal.SymbolId != brokerSymbolId || lots <= 0m || positionHeldOpen)
        {
            return false;
        }

        var values = parameterValues.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).ToList();
        string?[] tags = [execution.Order?.TradeData?.Comment, execution.Order?.TradeData?.Label, execution.Position?.TradeData?.Comment, execution.Position?.TradeData?.Label];
        return tags.Any(tag => !string.IsNullOrWhiteSpace(tag)
            && (string.Equals(tag.Trim(), symbol, StringComparison.OrdinalIgnoreCase)
                || values.Contains(tag.Trim(), StringComparer.OrdinalIgnoreCase)));
    }

    /// <summary>Ends the session's run: stopping, cancelled, completed now and stopped (a failed session keeps its status); with persist the run's status is written to the audit store.</summary>
    private void FinishLiveStop(LiveSessionEntry session, bool persist)
    {
        session.IsStopping = true;
        session.Cts.Cancel();
        if (session.Status is not (LiveSessionStatus.Failed or LiveSessionStatus.Error))
        {
            session.Status = LiveSessionStatus.Stopped;
        }

        session.CompletedAt ??= DateTime.UtcNow;
        if (persist && !string.IsNullOrWhiteSpace(session.StrategyRunId))
        {
            TradeAuditStore.UpdateStrategyRunStatus(session.StrategyRunId, session.Status.ToString(), null, session.CompletedAt, session.Error);
        }
    }

    /// <summary>Stops the session and releases its broker client.</summary>
    private Task StopLiveAsync(LiveSessionEntry session, CancellationToken cancellationToken)
    {
        StopSession(session);
        return Task.CompletedTask;
    }

    private static DateTime MinuteStart(DateTime time) => AlignToBarStart(ToUtc(time));

    /// <summary>The time of the broker's current minute-bar phase: now.</summary>
    private static DateTime ResolveExpectedMinuteBarSource(LiveSessionEntry session) => DateTime.UtcNow;

    /// <summary>A local, running session may record gap evidence.</summary>
    private static bool CanPersistGapHealth(LiveSessionEntry session) => !session.IsRemote && !session.IsStopping;

    /// <summary>The calendar takes the observed closure as verified, and the session records it.</summary>
    private static void UpsertClassifiedGapHealth(
        LiveSessionEntry session,
        Symbol symbol,
        WeeklyTradingScheduleChartSessionCalendar calendar,
        DateTime previousUtc,
        DateTime nextUtc)
    {
        calendar.RegisterProviderVerifiedClosure(previousUtc, nextUtc, DateTime.UtcNow + ObservedClosureValidity);
        session.ClassifiedMarketGaps[(previousUtc, nextUtc)] = DateTime.UtcNow;
    }

    /// <summary>A classified closure is no longer a gap waiting for recovered bars.</summary>
    private static void ClearRecoveredGapHealth(LiveSessionEntry session, Symbol symbol, DateTime previousUtc, DateTime nextUtc)
        => session.UnrecoveredMarketGaps.TryRemove((previousUtc, nextUtc), out _);

    /// <summary>A bar that the manual chart-history bridge already carries (at or before its end) is a recovery bar.</summary>
    private static bool IsGraphRecoveryBar(LiveSessionEntry owner, Bar bar)
        => owner.ManualChartHistoryBridgeThroughUtc is { } bridgeThroughUtc && bar.Timestamp <= bridgeThroughUtc;

    /// <summary>The chart-only path: the chart takes the bar, which becomes the last processed minute.</summary>
    private static void ProcessGraphMinuteBar(LiveSessionEntry session, Bar bar)
    {
        lock (session.ChartSession.BarLock)
        {
            session.ChartSession.MergeRecentBar(bar, Math.Max(1, session.MaxChartBars));
            session.ChartSession.LastPrice = bar.Close;
        }

        session.LastProcessedMinuteBarPayload = bar;
    }

    private static DateTime? GetLastProcessedMinuteTimestamp(LiveSessionEntry session)
        => session.LastProcessedMinuteBarPayload?.Timestamp;

    /// <summary>The same minute with the same prices and volume.</summary>
    private static bool MatchesProcessedPayload(Bar processed, Bar bar)
        => processed.Timestamp == bar.Timestamp
            && processed.Open == bar.Open
            && processed.High == bar.High
            && processed.Low == bar.Low
            && processed.Close == bar.Close
            && processed.Volume == bar.Volume;

    /// <summary>The session's open positions of its symbol, marked at the bar's close and time.</summary>
    private static List<LivePositionDto> BuildPositionSnapshot(LiveSessionEntry session, decimal price, DateTime observedAtUtc)
        => session.openPositions.Values
            .Where(position => position.SymbolId == session.BrokerSymbolId)
            .OrderBy(position => position.PositionId)
            .Select(position => MarkPosition(position, price, observedAtUtc))
            .ToList();

    private static LivePositionDto MarkPosition(LivePositionDto position, decimal price, DateTime observedAtUtc)
        => new()
        {
            PositionId = position.PositionId,
            SymbolId = position.SymbolId,
            Symbol = position.Symbol,
            Side = position.Side,
            VolumeUnits = position.VolumeUnits,
            QuantityLots = position.QuantityLots,
            QuantityUnit = position.QuantityUnit,
            NativeQuantityText = position.NativeQuantityText,
            EntryPrice = position.EntryPrice,
            UnrealizedPnl = position.UnrealizedPnl,
            StopLoss = position.StopLoss,
            TakeProfit = position.TakeProfit,
            ProtectionStatus = position.ProtectionStatus,
            ProtectionIssue = position.ProtectionIssue,
            Swap = position.Swap,
            Commission = position.Commission,
            UsedMargin = position.UsedMargin,
            Label = position.Label,
            Comment = position.Comment,
            Source = position.Source,
            InstrumentId = position.InstrumentId,
            ExecutionAccountId = position.ExecutionAccountId,
            AccountKey = position.AccountKey,
            IsRollLeg = position.IsRollLeg,
            OwnerKind = position.OwnerKind,
            OwnerName = position.OwnerName,
            OwnerSessionId = position.OwnerSessionId,
            Owner = position.Owner,
            OpenedAt = position.OpenedAt,
            UpdatedAt = position.UpdatedAt,
            CurrentPrice = price,
            PriceObservedAtUtc = observedAtUtc,
        };
}
