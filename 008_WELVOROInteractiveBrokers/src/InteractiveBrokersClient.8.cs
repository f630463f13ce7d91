using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    public Task<ProtoOAExecutionEvent> AmendPendingOrderAsync(long orderId, double? limitPrice = null, double? stopPrice = null, CancellationToken cancellationToken = default)
    {
        // The core amend step runs inside the submission guard, and the guard is given a false
        // flag.
        return BrokerSubmissionGuard.RunPreDispatchNotSentAsync<ProtoOAExecutionEvent>(
            onBeforeDispatch => AmendOrderCoreAsync(orderId, limitPrice, stopPrice, onBeforeDispatch, cancellationToken),
            false);
    }

    private async Task<ProtoOAExecutionEvent> AmendOrderCoreAsync(long orderId, double? limitPrice, double? stopPrice, Action onBeforeDispatch, CancellationToken cancellationToken)
    {
        EnsureLiveCommandsAreAllowed();
        cancellationToken.ThrowIfCancellationRequested();
        // The order is re-read from the account before anything else, so a missing or finished
        // order is caught here.
        var probeOrder = await InteractiveBrokersAccountOrdersFetcher.TryGetAccountOrderByOrderIdAsync(this, orderId, cancellationToken).ConfigureAwait(false);
        // If the probe no longer sees the order, this throws a post-submission exception rather
        // than returning a reject event.
        if (probeOrder is null)
        {
            throw new BrokerLivePostSubmissionException("amend",
                $"IB pending-order probe no longer sees the entry orderId={orderId}");
        }

        if (BrokerTerminalOrderStatus.IsTerminal(probeOrder.OrderStatus))
        {
            throw new InvalidOperationException(
                $"IB pending-order probe shows the entry orderId={orderId} is already terminal " +
                $"(status={probeOrder.OrderStatus}); refusing to amend");
        }

        var openedOrder = probeOrder;

        // No amend request is sent here. Callers always get an OrderRejected event with
        // BAD_REQUEST that carries the probed order.
        timing.Log.Warning("[DBG-PM] amend gated as synthetic live REJECT orderId={orderId}", orderId);
        return new ProtoOAExecutionEvent
        {
            ExecutionType = ProtoOAExecutionType.OrderRejected,
            ErrorCode = "BAD_REQUEST",
            Order = openedOrder,
        };
    }

    public async Task<ProtoOAExecutionEvent> CancelOrderAsync(long orderId, CancellationToken cancellationToken = default)
    {
        EnsureLiveCommandsAreAllowed();
        // An order the account no longer lists is reported as OrderIsNotActive, and no delete
        // request is sent.
        var localOrder = await InteractiveBrokersAccountOrdersFetcher.TryGetAccountOrderByOrderIdAsync(this, orderId, cancellationToken).ConfigureAwait(false);
        if (localOrder is null)
        {
            return new ProtoOAExecutionEvent
            {
                ExecutionType = ProtoOAExecutionType.OrderCancelRejected,
                ErrorCode = "OrderIsNotActive",
            };
        }

        using var result = await SubmitOrderDeleteAsync(orderId, cancellationToken)
            .ConfigureAwait(false);
        if (!result.IsSuccessStatusCode)
        {
            return new ProtoOAExecutionEvent
            {
                ExecutionType = ProtoOAExecutionType.OrderCancelRejected,
                ErrorCode = ProtoOAOrderErrorCode.TechError.ToString(),
            };
        }

        // The event is built from the snapshot taken before the delete. An accepted snapshot
        // becomes OrderCancelled, while a filled one still reports OrderFilled.
        return BuildExecutionEvent(localOrder, ProtoOAExecutionType.OrderCancelled);
    }

    public Task ResetSimulationStateAsync(CancellationToken cancellationToken = default)
    {
        // This throws when called instead of returning a faulted task.
        throw new InvalidOperationException("IB broker does not support backtest-only state reset; use the IB Gateway UI to clear the paper account.");
    }

    public async IAsyncEnumerable<ProtoOATrendbar> GetTrendbarsAsync(long symbolId, ProtoOATrendbarPeriod period, long fromTimestamp, long toTimestamp, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (symbolId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(symbolId), symbolId, "symbolId must be positive.");
        }

        // A non-positive fromTimestamp means there is no lower bound, so toTimestamp is not
        // checked against it.
        if (fromTimestamp > 0 && toTimestamp < fromTimestamp)
        {
            throw new ArgumentOutOfRangeException(nameof(toTimestamp), toTimestamp, "toTimestamp must be greater than or equal to fromTimestamp when fromTimestamp is positive.");
        }

        if (period < ProtoOATrendbarPeriod.M1 || period > ProtoOATrendbarPeriod.MN1)
        {
            throw new ArgumentOutOfRangeException(nameof(period), period, "Unsupported proto trendbar period.");
        }

        // Bar size and period are fixed here. The requested period only labels the output bars.
        const string ibBarSize = InteractiveBrokersContractIds.OneMinuteBarSize;
        const string ibPeriod = InteractiveBrokersContractIds.OneDayPeriod;

        var (symbol, requestTransports) = await PrepareRequestTransportsAsync(symbolId, cancellationToken).ConfigureAwait(false);

        ProtoOATrendbar? previous = null;
        var emittedBars = 0;
        foreach (var requestTransport in requestTransports)
        {
            var history = await requestTransport.GetAsync<InteractiveBrokersHistoryResponse>(
                    $"{InteractiveBrokersClientPortalPaths.MdHistoryPath}/{Uri.EscapeDataString(InteractiveBrokersHistoryPricing.StockAggsConId.ToString())}?{InteractiveBrokersClientPortalPaths.BarSizeQueryParameter}={Uri.EscapeDataString(ibBarSize)}&{InteractiveBrokersClientPortalPaths.PeriodQueryParameter}={Uri.EscapeDataString(ibPeriod)}",
                    cancellationToken)
                .ConfigureAwait(false);
            foreach (var bar in history?.Data ?? [])
            {
                // The 1,000-bar cap only leaves the inner loop. Any remaining transports are still
                // requested, but they emit nothing.
                if (emittedBars >= 1_000)
                {
                    break;
                }

                // Skipped bars do not update previous, so volume is carried forward from the last
                // valid bar only.
                if (bar.Time <= 0 || HasInvalidPrice(bar.Low, bar.High, bar.Open, bar.Close))
                {
                    continue;
                }

                var oaBar = new ProtoOATrendbar
                {
                    SymbolId = symbolId,
                    Period = period,
                    UtcTimestampInMinutes = bar.Time / 60000,
                    Low = PriceUnits.FromDouble(bar.Low),
                    DeltaOpen = PriceUnits.FromDeltaDouble(bar.Open - bar.Low),
                    DeltaHigh = PriceUnits.FromDeltaDouble(bar.High - bar.Low),
                    DeltaClose = PriceUnits.FromDeltaDouble(bar.Close - bar.Low),
                    Volume = ToUnsignedInt64(bar.Volume) ?? 0,
                };
                // A zero or unconvertible volume takes the previous bar's volume, or 1 for the
                // first bar, so emitted volume is never zero.
                if (oaBar.Volume == 0)
                {
                    oaBar.Volume = previous?.Volume ?? 1;
                }

                // Bars before fromTimestamp (in minutes) are not emitted and do not count toward
                // the cap. They still seed the volume carry-forward.
                if (fromTimestamp > 0 && oaBar.UtcTimestampInMinutes < fromTimestamp)
                {
                    previous = oaBar;
                    continue;
                }

                yield return oaBar;
                previous = oaBar;
                emittedBars++;
            }
        }
    }

    public IAsyncEnumerable<(long Timestamp, long Price)> GetTickDataAsync(long symbolId, ProtoOAQuoteType quoteType, long fromTimestamp, long toTimestamp, CancellationToken cancellationToken = default)
    {
        // The disposed check and cancellation come before NotSupportedException. All three are
        // thrown when called, not on enumeration.
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        throw new NotSupportedException("IB tick-data historical quotes are not exposed by this client.");
    }

    private static void ValidateTrendbarRange(long fromTimestamp, long toTimestamp, int count)
    {
        // Unlike GetTrendbarsAsync, a zero fromTimestamp is rejected here.
        if (fromTimestamp <= 0 || toTimestamp <= 0 || toTimestamp < fromTimestamp)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.dx(), Resources.Messages.dY());
        }

        if (count <= 0)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.dy(), count, Resources.Messages.dZ());
        }
    }

    public void Dispose()
    {
        // ProtectionsEnabled acts as the disposed marker, so a second Dispose call does nothing.
        if (ProtectionsEnabled)
        {
            return;
        }

        ProtectionsEnabled = true;

        StreamsStarted = false;
        // Streams and polling are stopped before state reset cancels the loop token. The HTTP
        // client is disposed after everything else.
        StopStream();
        StopPolling();
        ResetState();
        ReleasePacingSession();
        httpClient.Dispose();
    }

    /// <summary>
    /// Resolves an IBKR instrument by free-text query. Empty query
    /// short-circuits and returns an empty list so UIs can bind ahead
    /// of typing. The optional <paramref name="assetClass"/> parameter maps
    /// onto IB's <c>secType</c> filter.
    /// </summary>
    public async Task<IReadOnlyList<InteractiveBrokersSymbolSearchResult>> SearchContractsAsync(string query, string? assetClass = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return [];
        }

        var withClient = await WithReadyTransportAsync(
            async client =>
            {
                var results = new List<InteractiveBrokersSymbolSearchResult>();
                foreach (var resultBody in await client.GetSecurityDefinitionsByAssetClassAsync(query, assetClass, cancellationToken).ConfigureAwait(false))
                {
                    // Entries that are not objects or lack a readable conid are dropped silently.
                    if (resultBody.ValueKind != JsonValueKind.Object
                        || !resultBody.TryGetProperty(InteractiveBrokersClientPortalPaths.ConidJsonProperty, out var conidElement)
                        || !TryReadSymbol(conidElement, out var conid))
                    {
                        continue;
                    }

                    var companyName = ApplyPositionArray(resultBody);
                    // The symbol falls back to the company name, then to the invariant conid text,
                    // for example 265598 becomes "265598".
                    var symbol = ParseEquityTimestamp(resultBody) ?? companyName ?? conid.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    results.Add(new InteractiveBrokersSymbolSearchResult(conid, symbol, companyName, null, null, InteractiveBrokersClientPortalPaths.SearchResultDescribeSource));
                }

                // Duplicate conids keep the first result.
                return (IReadOnlyList<InteractiveBrokersSymbolSearchResult>)results.DistinctBy(static candidate => candidate.Conid).ToArray();
            },
            cancellationToken,
            operationName: "search contracts")
            .ConfigureAwait(false);
        return withClient.Payload ?? [];
    }

    private void EnsureSubscription(long orderId)
    {
        if (orderId <= 0)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.dz());
        }

        // A cancelled order is never registered, and it never starts a loop.
        if (cancelledOrders.ContainsKey(orderId))
        {
            return;
        }

        // This is written outside the lock. The lock only guards the start of the loop.
        closedOrders[orderId] = 0;
        lock (ordersLock)
        {
            var streamTask = OrderStreamTask;
            // At most one background loop runs. A new token source replaces the old one only after
            // the previous loop has finished.
            if (streamTask != null && !streamTask.IsCompleted)
            {
                return;
            }

            cancellationSource?.Dispose();
            cancellationSource = new CancellationTokenSource();
            OrderStreamTask = Task.Run(RunBackgroundLoopAsync);
        }
    }

    private IDisposable SubscribeSymbols(IEnumerable<long> ids)
    {
        // Non-positive and repeated ids are removed first, so each id is counted once per call.
        // The releaser receives the same set.
        var uniqueIds = ids.Where(static id => id > 0).Distinct().ToArray();
        for (var index = 0; index < uniqueIds.Length; index++)
        {
            seenExecutionIds.AddOrUpdate(uniqueIds[index], 1, static (_, count) => count + 1);
        }

        return new OrderCountReleaser(seenExecutionIds, uniqueIds);
    }

    private void ResetState()
    {
        lock (ordersLock)
        {
            // The loop is cancelled but not awaited. Its task reference is dropped straight away.
            cancellationSource?.Cancel();
            cancellationSource?.Dispose();
            cancellationSource = null;
            OrderStreamTask = null;
            closedOrders.Clear();
        }
    }

    private static ProtoOAExecutionEvent BuildExecutionEvent(ProtoOAOrder order, ProtoOAExecutionType acceptedType)
    {
        var executionType = order.OrderStatus switch
        {
            ProtoOAOrderStatus.OrderStatusAccepted => acceptedType,
            ProtoOAOrderStatus.OrderStatusFilled => ProtoOAExecutionType.OrderFilled,
            ProtoOAOrderStatus.OrderStatusRejected => ProtoOAExecutionType.OrderRejected,
            ProtoOAOrderStatus.OrderStatusExpired => ProtoOAExecutionType.OrderRejected,
            ProtoOAOrderStatus.OrderStatusCancelled => ProtoOAExecutionType.OrderCancelled,
            _ => throw new InvalidDataException($"{Resources.Messages.EA()}{order.OrderStatus}{Resources.Messages.cm()}"),
        };

        var executionEvent = new ProtoOAExecutionEvent
        {
            ExecutionType = executionType,
            Order = order,
        };
        if (executionType == ProtoOAExecutionType.OrderRejected)
        {
            executionEvent.ErrorCode = order.OrderStatus.ToString();
        }

        return executionEvent;
    }
}
