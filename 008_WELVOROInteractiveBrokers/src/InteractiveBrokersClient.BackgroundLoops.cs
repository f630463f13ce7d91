/*
 * Loads persisted order-ownership records into in-memory lookups and runs three background loops,
 * all stopped by a cancellation token. One loop forces a reconnect every five seconds while
 * closedOrders has entries. Another resubscribes the positive ids in spotSubscriptions each second
 * until none remain. The watchdog checks the connection at WatchdogInterval and clears
 * StreamsStarted when the check fails. Each loop logs ordinary exceptions and carries on, and
 * exits quietly only when its own token is cancelled.
 */
#pragma warning disable CS0618
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
#nullable enable

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Every record goes into positionsByKey by ClientOrderId, but only records with a
    /// NativeOrderId are also registered, cached and labelled by that native id.
    /// </summary>
    public async Task LoadLiveOrdersAsync(CancellationToken ct = default)
    {
        IReadOnlyList<global::Trading.OrderOwnership> orders = await ownershipStore.LoadAllAsync(ct).ConfigureAwait(false);
        orderLinkStore.Load();
        foreach (global::Trading.OrderOwnership item in orders)
        {
            positionsByKey[item.ClientOrderId] = item;
            long? val = item.NativeOrderId;
            if (!val.HasValue)
                continue;
            long v = val.GetValueOrDefault();
            RegisterClientOrderId(v, item.ClientOrderId);
            // TryAdd keeps an entry already cached for this native id, while positionsByKey and
            // orderLabelsById are overwritten, so a repeated load refreshes those two but not the
            // cached order.
            orderCache.TryAdd(v, ToProtectedOrder(item));
            orderLabelsById[v] = item.TimeInForce;
        }
    }

    private async Task RunDelayedConnectLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first check happens five seconds after start;
                // cancellation during the wait throws and is caught below.
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
                if (closedOrders.IsEmpty)
                    continue;
                await ForceReconnectAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Failures from ForceReconnectAsync are only logged, and the loop tries again
                // after the next five-second delay.
                logger?.LogError(ex, Resources.Messages.om());
            }
        }
    }

    private async Task RunSpotSubscriptionLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
                long[] ids = spotSubscriptions.Keys.Where(id => id > 0).ToArray();
                // An empty set ends this loop for good rather than waiting for new subscriptions;
                // for example, keys {0, -3} filter to nothing and the loop exits.
                if (ids.Length == 0)
                    break;
                try
                {
                    await SubscribePositionsAsync(ids, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // A failed subscribe is logged at debug level, and the whole id set is sent
                    // again on the next one-second pass.
                    logger?.LogDebug(ex, Resources.Messages.oN());
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task RunConnectionWatchdogAsync(CancellationToken ct)
    {
        try
        {
            using PeriodicTimer timer = new PeriodicTimer(WatchdogInterval);
            // do-while checks right away instead of waiting a full WatchdogInterval period for the
            // first tick.
            do
            {
                try
                {
                    if (!await CheckConnectionAsync(ct, false))
                        StreamsStarted = false;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // An exception during the check is treated like a failed check, so
                    // StreamsStarted is cleared in both cases.
                    StreamsStarted = false;
                    logger?.LogDebug(ex, Resources.Messages.on());
                }
            }
            while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }
}
#pragma warning restore CS0618
