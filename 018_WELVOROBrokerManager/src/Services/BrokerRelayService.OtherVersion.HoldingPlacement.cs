/*
 * Relays a holding's reconcile and confirmation requests to work that runs on the holding's own
 * tasks. Concurrent reconcile callers share one in-flight task, tracked under the holding's
 * SyncRoot. Alpaca market-data confirmation travels through the holding's upstream event channel
 * and is awaited through a completion source. Spot-subscription confirmation runs under a timeout
 * and reports the confirmed upstream generation.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Alpaca.Services;
using OpenAPI.Net;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    /// <summary>
    /// Loops until a result matches the current ReconcileGeneration; a reconcile started at
    /// generation 3 that finishes after the generation becomes 4 is discarded, and another is
    /// started or joined.
    /// </summary>
    private async Task<ProtoOAReconcileRes> AwaitFreshReconcileAsync(HoldingPlacementState holding, CancellationToken cancellationToken)
    {
        while (true)
        {
            Task<ProtoOAReconcileRes> reconcileTask;
            long generation;

            lock (holding.SyncRoot)
            {
                // Checked under the lock so no new runner is attached once disposal or lifetime
                // cancellation has begun.
                if (Volatile.Read(ref holding.DisposeState) != 0 || holding.LifetimeCts.IsCancellationRequested)
                {
                    throw new InvalidOperationException("Holding " + holding.Key + " is unavailable.");
                }

                var inFlight = holding.InFlightReconcileTask;

                // A completed task is not reused, so the next call after completion starts a fresh
                // reconcile instead of returning an old response.
                if (inFlight == null || inFlight.IsCompleted)
                {
                    generation = holding.ReconcileGeneration;

                    // Continuations run asynchronously so awaiting callers do not resume inline on
                    // the runner's thread when it completes the source.
                    var completion = new TaskCompletionSource<ProtoOAReconcileRes>(TaskCreationOptions.RunContinuationsAsynchronously);

                    reconcileTask = completion.Task;

                    holding.InFlightReconcileTask = reconcileTask;

                    holding.InFlightReconcileGeneration = generation;

                    // The runner gets the holding's lifetime token, not the caller's, because
                    // other callers may await the same task.
                    holding.InFlightReconcileRunnerTask = RunReconcileAsync(holding, completion, holding.LifetimeCts.Token);
                }
                else
                {
                    reconcileTask = inFlight;

                    generation = holding.InFlightReconcileGeneration;
                }
            }

            // Cancelling here only abandons this caller's wait; the shared reconcile keeps
            // running.
            var response = await reconcileTask.WaitAsync(cancellationToken);

            lock (holding.SyncRoot)
            {
                if (generation == holding.ReconcileGeneration)
                    return response;
            }
        }
    }

    private async Task<JsonNode> HandleConfirmAlpacaMarketDataAsync(BrokerRelayClientSession session, string holdingKey, CancellationToken cancellationToken)
    {
        var (lease, holding) = ResolveHolding(session, holdingKey);

        if (holding.BrokerClient is not AlpacaRelayUpstreamClient alpacaClient || !alpacaClient.SupportsMarketDataConfirmation)
        {
            throw new NotSupportedException(
                "The connected Alpaca.Markets SDK does not support MARKET_DATA session confirmation.");
        }

        var confirmation = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // TryWrite returns false when the channel no longer accepts events, which is reported as
        // an unavailable holding.
        if (!holding.UpstreamEvents.Writer.TryWrite(new HoldingPlacementUpstreamEvent
            {
                AlpacaMarketDataConfirmation = confirmation,
                TargetLeaseId = lease.LeaseId
            }))
        {
            throw new InvalidOperationException("The holding is unavailable.");
        }

        // The wait ends if either the caller cancels or the holding's lifetime ends.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, holding.LifetimeCts.Token);

        await confirmation.Task.WaitAsync(linkedCts.Token);

        CompleteAlpacaMarketDataConfirmation(session, lease, holding);

        return null;
    }

    private async Task<JsonNode> HandleConfirmSpotSubscriptionAsync(BrokerRelayClientSession session, string holdingKey, JsonNode payload, CancellationToken cancellationToken)
    {
        var request = ReadRequest<LiveBrokerSymbolRequest>(payload, "confirmSpotSubscription");

        if (request.SymbolId <= 0)
            throw new InvalidOperationException("cTrader symbol id is required to confirm the spot subscription.");

        var (lease, holding) = ResolveHolding(session, holdingKey);

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // One timeout covers both the confirmation request and the upstream wait.
        timeoutCts.CancelAfter(SpotSubscriptionConfirmTimeout);

        try
        {
            var state = await RequestSpotSubscriptionConfirmationAsync(session, lease, holding, request.SymbolId, timeoutCts.Token);

            // Only the Subscribed state waits for upstream confirmation; other states return at
            // once.
            if (state == LiveBrokerSpotSubscriptionState.Subscribed)
                await WaitForUpstreamConfirmationAsync(holding, timeoutCts.Token);

            return LiveBrokerJson.SerializeToNode(new LiveBrokerConfirmSpotSubscriptionResponse
            {
                State = LiveBrokerSpotSubscriptionStates.ToWire(state),
                UpstreamGeneration = GetConfirmedUpstreamGeneration(holding)
            });
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Reached only when the timeout fired and the caller did not cancel; caller
            // cancellation propagates unchanged.
            throw new TimeoutException(
                $"The cTrader holding did not confirm spot subscription for symbol {request.SymbolId} within {SpotSubscriptionConfirmTimeout.TotalSeconds:0.##} s.");
        }
    }
}
