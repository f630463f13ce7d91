/*
 * Requests the configured account's rows from the TWS session and, once the request ends, saves
 * state and starts historical-bar fetches for symbols the request made live. The shared
 * lifecycleState counter is raised for the length of a forced refresh. The per-request entry in
 * ordersByRequestId is removed afterwards, and executionCounts counts fetches per symbol. Also
 * resolves a market-data route from a symbol name.
 */
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.InteractiveBrokers;

/// <summary>Native IB TWS API client for Interactive Brokers Gateway/TWS runtimes.</summary>
public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable,
    ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    /// <summary>
    /// Returns the rows even when the request fails afterwards; the cleanup in finally runs on
    /// success, error and cancellation alike.
    /// </summary>
    private async Task<IReadOnlyList<object[]>> QueryAccountRowsAsync(
        CancellationToken CancelToken, bool ForceRefresh)
    {
        var subscription = new PositionSubscriptionState();
        subscription.RequestId = 0;
        if (ForceRefresh)
        {
            // Paired with the decrement in finally, so the counter is raised only while this
            // forced query is running.
            Interlocked.Increment(ref lifecycleState);
        }

        subscription.Tracker = new LiveSymbolTracker();
        subscription.Owner = this;
        // Sessions at server version 200 or higher send a second field alongside the account code.
        subscription.Request = session.ServerVersion >= 200
            ? TwsObject.Of((Resources.Messages.AccountKey(), (object)AccountCode),
                (Resources.Messages.ManagerAccountsKey(), (object)7))
            : TwsObject.Of((Resources.Messages.AccountKey(), (object)AccountCode));

        try
        {
            var Rows = await session.RequestAsync(
                    Resources.Messages.AccountRowsRequest(),
                    subscription.BuildRequestArgs,
                    Resources.Messages.AccountRowsEnd(),
                    Resources.Messages.AccountRowsCancel(),
                    CancelToken,
                    null,
                    false,
                    null,
                    60,
                    null,
                    true)
                .ConfigureAwait(false);
            if (ForceRefresh)
            {
                var Fields = Rows.Select(GetRowKeyText).ToArray();
                var NextRefreshUtc = DateTime.UtcNow.AddMilliseconds(250);
                // Waits at most 250 ms, checking every 25 ms (about ten checks), for pending row
                // keys to settle; the rows are returned even if some are still pending.
                while (Fields.Any(subscription.IsPending) && DateTime.UtcNow < NextRefreshUtc)
                {
                    await Task.Delay(25, CancelToken).ConfigureAwait(false);
                }
            }

            return Rows;
        }
        finally
        {
            // RequestId starts at zero, so only an id that was assigned during the request is
            // unregistered.
            if (subscription.RequestId != 0)
            {
                ordersByRequestId.TryRemove(subscription.RequestId, out _);
            }

            if (ForceRefresh)
            {
                Interlocked.Decrement(ref lifecycleState);
            }

            int count;
            (string, long, long)[] newlyLive;
            // Copies and clears the newly-live list under the tracker's lock, so each entry is
            // handed on once and a later query does not see it again.
            lock (subscription.Tracker.Sync)
            {
                subscription.Tracker.Flag = true;
                count = subscription.Tracker.Count;
                newlyLive = subscription.Tracker.NewlyLive.ToArray();
                subscription.Tracker.NewlyLive.Clear();
            }

            if (!isDisposed && count > 0)
            {
                try
                {
                    SaveState();
                }
                catch (Exception error) when (isDisposed)
                {
                    logger?.LogDebug(error, Resources.Messages.SaveStateDisposed());
                }

                if (newlyLive.Length != 0)
                {
                    // Keyed by symbol id, so a symbol listed twice keeps the request id of its
                    // last claimed entry.
                    var claimed = new Dictionary<long, long>();
                    foreach (var item in newlyLive)
                    {
                        if (TryAcquireClaim(item.Item1, false, true))
                        {
                            claimed[item.Item2] = item.Item3;
                        }
                    }

                    foreach (var (sourceSymbolId, requestId) in claimed)
                    {
                        // Started without awaiting; the first fetch for a symbol gets count 1, the
                        // next gets 2.
                        FetchHistoricalBarsAsync(sourceSymbolId, requestId,
                            executionCounts.AddOrUpdate(sourceSymbolId, 1L, (_, count) => count + 1));
                    }
                }
            }
        }
    }

    public async Task<InteractiveBrokersMarketDataRoute> ResolveMarketDataRouteAsync(
        string symbolName,
        CancellationToken CancelToken)
    {
        var sourceSymbolId = await GetSymbolIdAsync(symbolName, CancelToken).ConfigureAwait(false);
        if (!sourceSymbolId.HasValue)
        {
            // A name with no symbol id cannot be routed, so the overload taking an id is never
            // called.
            throw new InvalidDataException(Resources.Messages.SymbolIdMissing());
        }

        return await ResolveMarketDataRouteAsync(sourceSymbolId.Value, CancelToken).ConfigureAwait(false);
    }
}
