/*
 * Restores the protection legs lifted for owned close orders once those orders finish, and resets
 * the connection. The restore path checks pending follow-ups before taking streamGate, re-reads
 * them under the gate, resolves each close order's state, applies its fill, resubmits protection
 * legs against the current position and drops the close record.
 */
#nullable enable

using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using Orders;

namespace WELVORO.Alpaca
{
    public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
    {
        /// <summary>
        /// Restores the protection legs that were lifted for an owned close once
        /// that close order has reached a final state.
        /// </summary>
        private async Task RestoreProtectionsAfterCloseAsync(long? closeOrderId, CancellationToken cancellationToken)
        {
            // Nothing is restored after disposal or when UseCrypto is set.
            if (isDisposed || UseCrypto)
                return;

            var matcher = new CloseOrderMatcher { CloseOrderId = closeOrderId };
            // A quick match before waiting on streamGate, so callers with no matching close record
            // never take the gate.
            if (!orderIndex.GetPendingFollowUps(null).Any(matcher.MatchesCloseOrder))
                return;

            // The gate is held across every await below and released in the finally block,
            // including on the early return.
            await streamGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                try
                {
                    // The records are read again after the gate is acquired, using the stricter
                    // check predicate.
                    var records = orderIndex.GetPendingFollowUps(null).Where(matcher.MatchesCloseOrderCheck).ToArray();
                    if (records.Length == 0)
                        return;

                    foreach (var record in records)
                    {
                        // Records whose close order id is in seenDealIds are skipped and stay in
                        // the index.
                        if (seenDealIds.ContainsKey(record.CloseOrderId))
                            continue;

                        // The local snapshot is tried first; the order is loaded from the broker
                        // only when the snapshot is missing or not finished.
                        var order = GetSnapshot(record.CloseOrderId);
                        if (order == null || !IsOrderFinished(order))
                        {
                            var loaded = await LoadOrderAsync(record.CloseAlpacaOrderId, cancellationToken).ConfigureAwait(false);
                            if (loaded != null)
                                order = ResolveOrderSnapshot(loaded, out _, false);
                        }

                        // An order that is still unfinished leaves its record in place for a later
                        // call.
                        if (order == null || !IsOrderFinished(order))
                            continue;

                        orderIndex.ApplyFill(record.CloseOrderId, order.FilledQuantity, true);
                        if (record.RestorableProtections.Length > 0)
                        {
                            var protections = BuildProtectionLegs(record.RestorableProtections, order.FilledQuantity);
                            if (protections.Length > 0)
                            {
                                var position = await FetchOrderAsync(record.SymbolId, cancellationToken).ConfigureAwait(false);
                                if (position != null && position.Quantity > decimal.Zero)
                                {
                                    // ClosingSide 1 gives a Sell exit; any other value gives Buy.
                                    var exitSide = record.ClosingSide == 1 ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;
                                    await SubmitExitLegsAsync(position, exitSide, protections, decimal.Zero, cancellationToken).ConfigureAwait(false);
                                }
                            }
                        }

                        // The record is removed even when no legs were resubmitted, for example
                        // when the position is gone or has zero quantity.
                        orderIndex.RemoveCloseOrder(record.CloseOrderId);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    logger?.LogWarning(ex, Resources.Messages.LU(), Array.Empty<object>());
                }
            }
            finally
            {
                streamGate.Release();
            }
        }

        private async Task ResetConnectionAsync()
        {
            // Throws once disposed; otherwise it refreshes when market data subscriptions exist,
            // or runs otherwise.
            ObjectDisposedException.ThrowIf(isDisposed, this);
            if (HasMarketDataSubscriptions)
                await RefreshAsync(CancellationToken.None).ConfigureAwait(false);
            else
                await RunAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }
}
