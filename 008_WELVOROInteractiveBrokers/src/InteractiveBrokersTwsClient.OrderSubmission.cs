/*
 * Tears down the client, answers reconcile and fee queries, and sends every public order placement
 * down one guarded submission path. Market orders with a stop-loss or take-profit go to the
 * protected placement path, and all other placements reach SubmitOrderAsync, which hands an
 * ExecutionResultHolder to BrokerSubmissionGuard.RunAsync. BuildOrderPayload turns one order into
 * the key-value TwsObject, with mapped type codes and optional prices. Dispose sets the disposed
 * flag, detaches session handlers, cancels the client-wide token, fails open execution waits, and
 * then unsubscribes market data and deal records before disposing the connection objects.
 */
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
    // Teardown order matters: flag, handler removal, cancellation, failing waits, unsubscribes,
    // then disposal of the client and session, so that nothing is sent on a disposed session.
    public void Dispose()
    {
        // Repeated calls return here, so Dispose is idempotent.
        if (isDisposed)
            return;

        // The flag is set before any teardown step, so GetExecutionFeesAsync and other ThrowIf
        // checks reject calls as soon as disposal begins, even while it is still running.
        isDisposed = true;
        // Handlers are removed before cancelling so that a reconnect cannot restart request
        // handling or the message pump on a disposed client.
        session.RemoveCallback(HandleRequest);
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

        // Cleared only after the loop has read every request id, so each subscription has had its
        // unsubscribe message queued before its state is dropped.
        marketDataStates.Clear();

        foreach (var requestId in dealRecords.Keys)
            if (session.IsConnected)
                _ = session.SendAsync(Resources.Messages.Hs(), [requestId], CancellationToken.None, null, false);

        // Deal records follow the same pattern as market data: an unsubscribe for each id while
        // connected, then a clear.
        dealRecords.Clear();

        // The client field can be null, so it is disposed conditionally; the session is disposed
        // last, after all unsubscribe sends have been started.
        client?.Dispose();
        session.Dispose();
    }

    // Wraps the current positions in a reconcile response. Cancellation and failures from
    // GetPositionsAsync propagate unchanged through the await.
    public async Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default)
    {
        var positions = await GetPositionsAsync(cancellationToken).ConfigureAwait(false);
        var response = new ProtoOAReconcileRes();
        response.Position.AddRange(positions);
        return response;
    }

    // Runs synchronously and returns an already completed task. Each execution's id goes through
    // ComputeStableId and is matched against the requested deal ids, and its fee comes from the
    // claimSlots entry for the same execution id. For example, a request of [5, 5, 7] becomes {5,
    // 7}, and if only deal 5 has a currency commission, one fee is returned.
    public Task<IReadOnlyList<LiveBrokerExecutionFee>> GetExecutionFeesAsync(IReadOnlyList<long> dealIds,
        CancellationToken cancellationToken = default)
    {
        // Both checks run before LoadState, so a disposed or cancelled call does no loading work.
        ObjectDisposedException.ThrowIf(isDisposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        LoadState();
        // Duplicate requested ids collapse into one. Deals with no commission or a non-currency
        // commission are left out, so the result can be shorter than the request.
        var requestedDealIds = dealIds.ToHashSet();
        // Answers from locally loaded state without a gateway round trip. Only executions for this
        // account are counted, with the account compared case-insensitively.
        return Task.FromResult<IReadOnlyList<LiveBrokerExecutionFee>>(contractsBySymbol.Values
            .Where(execution => string.Equals(execution.Account, AccountCode, StringComparison.OrdinalIgnoreCase))
            .Where(execution => requestedDealIds.Contains(ComputeStableId(execution.Id)))
            .Select(execution => (execution, commission: claimSlots.GetValueOrDefault(execution.Id)))
            .Where(item => item.commission is not null && IsCurrencyCode(item.commission.Currency))
            .Select(static item => new LiveBrokerExecutionFee(ComputeStableId(item.execution.Id), item.commission!.Amount, item.commission.Currency))
            .ToArray());
    }

    // Either price alone is enough to select the protected path. For example, stopLoss 1.2 with
    // takeProfit null places a protected market order with a 1.2 stop and no take profit. Without
    // either price, the order is submitted as a plain market order with no limit, stop or time in
    // force.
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

    // Time in force is passed as null, and broker protection stays off.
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

    // Forwards the caller's time in force. Extended hours is left null and broker protection stays
    // off.
    public Task<ProtoOAExecutionEvent> PlaceOrderWithTimeInForceAsync(long symbolId, ProtoOAOrderType orderType,
        ProtoOATradeSide side, long volume, string timeInForce,
        double? limitPrice = null, double? stopPrice = null, string? label = null, string? comment = null,
        CancellationToken cancellationToken = default) => SubmitOrderAsync(symbolId, orderType, side, volume,
        limitPrice, stopPrice, label, comment, timeInForce,
        cancellationToken);

    // The attachBrokerProtection flag is used twice: as the holder's isExit value and as the
    // guard's own argument. The cancellation token is only stored in the holder here, not checked.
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
        return BrokerSubmissionGuard.RunAsync(new ExecutionResultHolder
        {
            owner = this,
            cancellationToken = cancellationToken,
            symbolId = symbolId,
            tradeSide = side,
            orderType = orderType,
            limitPrice = limitPrice,
            stopPrice = stopPrice,
            outsideRegularHours = enableExtendedHours,
            timeInForce = timeInForce,
            isExit = attachBrokerProtection,
            label = label,
            comment = comment,
            volume = volume
        }.ExecuteAsync, attachBrokerProtection);
    }


    // Only builds the payload and sends nothing. It throws NotSupportedException for an unmapped
    // type, so a caller never gets a partial payload.
    private TwsObject BuildOrderPayload(int orderId, string action, string contract, decimal quantity,
        ProtoOAOrderType orderType, double? limitPrice, double? stopPrice, string? timeInForce,
        bool outsideRegularTradingHours = false)
    {
        // These six entries are written for every order type. Quantity keeps its decimal form, so
        // fractional sizes pass through without scaling.
        var values = new Dictionary<string, object>
        {
            [Resources.Messages.bD()] = orderId,
            [Resources.Messages.Ht()] = AccountCode,
            [Resources.Messages.HU()] = configuration.TwsClientId,
            [Resources.Messages.Hu()] = action,
            [Resources.Messages.HV()] = contract,
            [Resources.Messages.Hv()] = quantity
        };
        // Market maps to db, Limit to Cv, Stop to Cu and StopLimit to fL. The Limit code Cv is the
        // same value BuildOrderSnapshots tests order.Type against when it assigns the CV role.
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

        // The type code is written only after the switch succeeds. For example, a Limit order at
        // 101.5 with no stop gets type Cv and a limit entry, and it has no stop entry.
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

        // The finished dictionary is wrapped as the wire object that the caller sends.
        return new TwsObject(values);
    }

}
