using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions,
                                                          IInteractiveBrokersClient,
                                                          ILiveBrokerAccountValuesSource,
                                                          ILiveBrokerEquityHistorySource,
                                                          ILiveBrokerExecutionFeeSource,
                                                          ILiveBrokerMarketDataContinuitySource,
                                                          ILiveBrokerPositionUnrealizedPnlSource,
                                                          IInteractiveBrokersProtectedOrders,
                                                          ILiveBrokerPositionProtectionCapabilities,
                                                          ILiveBrokerNativeProtectionExecutionSource,
                                                          ILiveBrokerProtectionOrderSource,
                                                          ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent,
                                                              ProtoOATradeSide>,
                                                          ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
                                                          ILiveBrokerOwnedExitOrderProbe,
                                                          IDisposable,
                                                          ILiveBrokerProtectionResizePolicy,
                                                          ILiveBrokerCapabilityGate,
                                                          ILiveBrokerTradePrintStream
{
    public void Dispose()
    {
        // Repeated calls return here, so Dispose is idempotent.
        if (isDisposed)
            return;

        isDisposed = true;
        // Handlers are removed before cancelling so that a reconnect cannot restart request
        // handling or the message pump on a disposed client.
        session.RemoveConnected(HandleRequest);
        session.RemoveConnected(StartMessagePump);
        cancellation.Cancel();

        // TrySetException leaves sources that are already completed or cancelled untouched. Only
        // waits still open fail with IOException.
        foreach (var pending in pendingExecutions.Values)
            pending.TrySetException(new IOException(
                "Interactive Brokers connection was closed before the order reached a terminal order status."));

        // Unsubscribe messages go out only while connected. They use CancellationToken.None
        // because the client-wide token is already cancelled, and they are not awaited.
        foreach (var requestId in marketDataStates.Keys)
            if (session.IsConnected)
                _ = session.SendAsync(Resources.Messages.HS(), [requestId], CancellationToken.None, null, false);

        marketDataStates.Clear();

        foreach (var requestId in dealRecords.Keys)
            if (session.IsConnected)
                _ = session.SendAsync(Resources.Messages.Hs(), [requestId], CancellationToken.None, null, false);

        dealRecords.Clear();

        client?.Dispose();
        session.Dispose();
    }

    public async Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default)
    {
        var positions = await GetPositionsAsync(cancellationToken).ConfigureAwait(false);
        var response = new ProtoOAReconcileRes();
        response.Position.AddRange(positions);
        return response;
    }

    public async Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(long fromTimestamp, long toTimestamp,
        int limit = 250, CancellationToken cancellationToken = default)
    {
        var orders = new Dictionary<long, ProtoOAOrder>();

        foreach (var execution in (await _GetExecutionDetails(AccountCode, cancellationToken)
                                        .ConfigureAwait(false))
                 .Where(execution => execution.TimeMilliseconds >= fromTimestamp &&
                                     execution.TimeMilliseconds <= toTimestamp)
                 .OrderByDescending(execution => execution.TimeMilliseconds))
        {
            var order = projectedExecutionByOrder(execution);

            // Executions are visited newest first, so each order keeps its newest execution.
            // Example: with limit 2 and executions for orders A, A, B, C, only A and B are kept,
            // and the loop stops at B. A limit of zero or less stops after the first order, and
            // Take then returns nothing.
            if (orders.TryAdd(order.OrderId, order) && orders.Count >= limit)
                break;
        }

        return orders.Values.OrderByDescending(order => order.UtcLastUpdateTimestamp).Take(limit).ToArray();
    }

    public async Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(long fromTimestamp, long toTimestamp,
        int limit = 250, CancellationToken cancellationToken = default)
    {
        var executionDeals = (await _GetExecutionDetails(AccountCode, cancellationToken)
                .ConfigureAwait(false))
            .Where(execution => execution.TimeMilliseconds >= fromTimestamp &&
                                execution.TimeMilliseconds <= toTimestamp)
            .OrderBy(execution => execution.TimeMilliseconds)
            .ThenBy(execution => execution.ExecId)
            .Select(execution => dealByExecution(execution))
            .Where(deal => deal is not null)
            .Cast<ProtoOADeal>();

        var deals = new Dictionary<long, ProtoOADeal>();
        // Unlike order history, this keeps the oldest deals. It does not stop early: it goes on
        // scanning but stops adding once the limit is reached.
        foreach (var deal in executionDeals)
            if (!deals.ContainsKey(deal.DealId) && deals.Count < limit)
                deals[deal.DealId] = deal;

        return deals.Values.OrderBy(deal => deal.ExecutionTimestamp).Take(limit).ToArray();
    }

    private async Task<IReadOnlyList<object[]>> QueryAccountRowsAsync(CancellationToken cancellationToken,
        bool forceRefresh = false)
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        LoadState();

        return await _RequestAccountRowsAsync(forceRefresh, cancellationToken).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<LiveBrokerExecutionFee>> GetExecutionFeesAsync(IReadOnlyList<long> dealIds,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        LoadState();
        // Duplicate requested ids collapse into one. Deals with no commission or a non-currency
        // commission are left out, so the result can be shorter than the request.
        var requestedDealIds = dealIds.ToHashSet();
        // Answers from locally loaded state without a gateway round trip. Only executions for this
        // account are counted, with the account compared case-insensitively.
        return Task.FromResult<IReadOnlyList<LiveBrokerExecutionFee>>(contractsBySymbol.Values
            .Where(execution => string.Equals(execution.account, AccountCode, StringComparison.OrdinalIgnoreCase))
            .Where(execution => requestedDealIds.Contains(execution.DealId))
            .Select(execution => (execution, commission: FindCommission(execution)))
            .Where(item => item.commission is not null && IsCurrencyCode(item.commission.currency))
            .Select(static item =>
            {
                var (_, amount, currency) = item.commission!;
                return new LiveBrokerExecutionFee(item.execution.DealId, amount, currency);
            })
            .ToArray());
    }

    private async Task<HashSet<long>> GetOpenDealIdsAsync(CancellationToken cancellationToken)
    {
        var dealIds = new HashSet<long>();
        // The hash set merges ids seen in positions, order history and deal history. The histories
        // are read over the full time range with no limit.
        dealIds.UnionWith(
            (await GetPositionsAsync(cancellationToken).ConfigureAwait(false))
            .Select(static position => position.PositionId));

        dealIds.UnionWith(
            (await GetOrderHistoryAsync(0, long.MaxValue, int.MaxValue, cancellationToken)
                    .ConfigureAwait(false))
            .Select(static order => order.PositionId));

        dealIds.UnionWith((await GetRecentDealHistoryAsync(0, long.MaxValue, int.MaxValue, cancellationToken)
                .ConfigureAwait(false))
            .Select(static deal => deal.PositionId));

        return dealIds;
    }

    private async Task<IReadOnlyList<ProtoOAPosition>> GetPositionsAsync(CancellationToken cancellationToken)
    {
        return await GetOpenPositionsAsync(AccountCode, cancellationToken).ConfigureAwait(false);
    }

    public Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(long symbolId, ProtoOATradeSide side,
        long volume, string? label = null, string? comment = null, double? stopLoss = null,
        double? takeProfit = null, bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default) => stopLoss.HasValue || takeProfit.HasValue
        ? PlaceProtectedMarketOrderAsync(symbolId, side, volume,
            BrokerEntryProtection.AbsolutePrices((decimal?)stopLoss, (decimal?)takeProfit), label,
            comment, enableExtendedHours, cancellationToken)
        : SubmitOrderAsync(symbolId, ProtoOAOrderType.Market, side,
            volume, null, null, label, comment, null, cancellationToken,
            enableExtendedHours: enableExtendedHours);

    public Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(long symbolId, ProtoOAOrderType orderType,
        ProtoOATradeSide side, long volume,
        double? limitPrice = null, double? stopPrice = null, string? label = null, string? comment = null,
        bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default)
    {
        // Rejected before dispatch and marked as not sent, so the caller knows nothing reached the
        // gateway.
        if (orderType == ProtoOAOrderType.Market) throw LiveBrokerExceptionData.MarkSubmissionNotSent(new ArgumentException("Use PlaceMarketOrderAsync for market orders.", nameof(orderType)));
        return SubmitOrderAsync(symbolId, orderType, side, volume,
            limitPrice, stopPrice, label, comment, null,
            cancellationToken, enableExtendedHours: enableExtendedHours);
    }

    public Task<ProtoOAExecutionEvent> PlaceOrderWithTimeInForceAsync(long symbolId, ProtoOAOrderType orderType,
        ProtoOATradeSide side, long volume, string timeInForce,
        double? limitPrice = null, double? stopPrice = null, string? label = null, string? comment = null,
        CancellationToken cancellationToken = default) => SubmitOrderAsync(symbolId, orderType, side, volume,
        limitPrice, stopPrice, label, comment, timeInForce,
        cancellationToken);

    private Task<ProtoOAExecutionEvent> SubmitOrderAsync(long symbolId,
        ProtoOAOrderType orderType,
        ProtoOATradeSide side,
        long volume,
        double? limitPrice,
        double? stopPrice,
        string? label,
        string? comment,
        string? timeInForce,
        CancellationToken cancellationToken,
        bool attachBrokerProtection = false,
        bool? enableExtendedHours = null)
    {
        // The order is built inside the guard, so a failure while building it, such as an unmapped
        // order type, counts as not sent.
        return BrokerSubmissionGuard.RunPreDispatchNotSentAsync(invokeAd =>
        {
            var wireOrder = CreateOrder(symbolId, orderType, side, volume, limitPrice, stopPrice, label, comment,
                timeInForce, attachBrokerProtection, enableExtendedHours);

            return SendRequestAsync(wireOrder.OrderId, wireOrder.Command, wireOrder.Arguments, cancellationToken,
                invokeAd);
        }, attachBrokerProtection);
    }


    private TwsObject BuildOrderPayload(int orderId, string action, string contract, decimal quantity,
        ProtoOAOrderType orderType, double? limitPrice, double? stopPrice, string? timeInForce,
        bool outsideRegularTradingHours = false)
    {
        var values = new Dictionary<string, object>
        {
            [Resources.Messages.bD()] = orderId,
            [Resources.Messages.Ht()] = AccountCode,
            [Resources.Messages.HU()] = configuration.TwsClientId,
            [Resources.Messages.Hu()] = action,
            [Resources.Messages.HV()] = contract,
            [Resources.Messages.Hv()] = quantity
        };
        string orderTypeCode;
        switch (orderType)
        {
            case ProtoOAOrderType.Market:
                orderTypeCode = Resources.Messages.db();
                break;

            case ProtoOAOrderType.Limit:
                orderTypeCode = Resources.Messages.Cv();
                break;

            case ProtoOAOrderType.Stop:
                orderTypeCode = Resources.Messages.Cu();
                break;

            case ProtoOAOrderType.StopLimit:
                orderTypeCode = Resources.Messages.fL();
                break;
            default:
                // Order types with no mapping fail here, before any payload is sent.
                throw new NotSupportedException("The supplied cTrader order type has no IBKR wire mapping.");
        }

        values[Resources.Messages.CD()] = orderTypeCode;
        // The outside-regular-hours flag is always written and is false unless requested.
        values[Resources.Messages.Cg()] = outsideRegularTradingHours;
        // Limit and stop prices are included only when supplied.
        if (limitPrice.HasValue)
            values[Resources.Messages.Hx()] = limitPrice.Value;
        if (stopPrice.HasValue)
            values[Resources.Messages.HY()] = stopPrice.Value;

        {
            values[Resources.Messages.Hw()] = timeInForce!;
            values[Resources.Messages.HX()] = true;
        }

        return new TwsObject(values);
    }

    private async Task<ProtoOAExecutionEvent>
        SendRequestAsync(int requestId, string command, object[] arguments, CancellationToken cancellationToken, Action? beforeInvoke = null)
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        LoadState();

        var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancellation.Token);
        TaskCompletionSource<ProtoOAExecutionEvent> source;
        ProtoOAExecutionEvent execution;
        try
        {
            // RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
            // inline on the thread that completes the source from a gateway reply.
            source = new TaskCompletionSource<ProtoOAExecutionEvent>(TaskCreationOptions
                .RunContinuationsAsynchronously);
            // A reused order id is rejected before anything is sent, and it is marked as not sent
            // so callers know the gateway never saw it.
            if (!pendingExecutions.TryAdd(requestId, source))
                throw LiveBrokerExceptionData.MarkSubmissionNotSent(new InvalidOperationException(
                    "An Interactive Brokers order id was submitted twice in the same local session."));
            // If the caller's token or the client-wide token fires, the waiting source is
            // cancelled. Disposing the client therefore ends every in-flight wait.
            using var registration = linked.Token.Register(() => source.TrySetCanceled(linked.Token));
            // Runs only after the order id is registered and just before the send, so anything it
            // records already has a matching pending entry.
            beforeInvoke?.Invoke();

            await session.SendAsync(command, [requestId, .. arguments], linked.Token, null, false)
                .ConfigureAwait(false);

            // Waits at most 30 seconds for the terminal reply. After that WaitAsync throws
            // TimeoutException, even if the order was already sent to the gateway.
            execution = await source.Task.WaitAsync(TimeSpan.FromSeconds(30), linked.Token).ConfigureAwait(false);
        }
        finally
        {
            // The linked source is released whether the send succeeds, fails, times out or is
            // cancelled.
            linked.Dispose();
        }

        return execution;
    }
}
