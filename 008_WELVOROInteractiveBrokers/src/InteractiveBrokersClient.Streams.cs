/*
 * Checks that a crypto sell fits the current position and holding, refuses a mutation while an
 * earlier order for the same symbol is unresolved, and starts two background streams. The sell
 * check reads the open position and the holding, then passes them to the crypto rules, which may
 * reject the order. The unresolved check drains pending events first, then looks in the order link
 * store and the position records. Each stream starter guards its task and token source with its
 * own semaphore.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient
{
    private async Task ReducePositionAsync(
        PositionSnapshot instrument,
        ProtoOATradeSide tradeSide,
        long volume,
        CancellationToken cancellationToken)
    {
        var filter = new ConidFilter();
        filter.Instrument = instrument;

        // Only crypto sells are checked; every other order returns without reading positions.
        if (filter.Instrument.AssetClass != AssetClass.Crypto || tradeSide != ProtoOATradeSide.Sell)
            return;

        var signedQuantity = 0m;
        var openPositions = await GetPositionsAsync(cancellationToken).ConfigureAwait(false);
        // If no position matches, or its trade data is null, signedQuantity stays 0.
        var openPosition = openPositions.FirstOrDefault(filter.MatchesInstrumentPosition)?.TradeData;
        if (openPosition != null)
        {
            var currentQuantity = NativeEngine.ConvertProviderPrice(openPosition.Volume, filter.Instrument.VolumeDigits);
            // Long positions count positive and short ones negative, so a converted Sell volume of
            // 2.5 becomes -2.5.
            signedQuantity = openPosition.TradeSide == ProtoOATradeSide.Buy ? currentQuantity : -currentQuantity;
        }

        var holding = await GetUnrealizedPnlAsync(filter.Instrument, cancellationToken).ConfigureAwait(false);
        InteractiveBrokersCryptoRules.EnsureSellWithinHolding(
            filter.Instrument.DisplayTicker,
            NativeEngine.ConvertProviderPrice(volume, filter.Instrument.VolumeDigits),
            signedQuantity,
            holding);
    }

    private async Task EnsureNoUnresolvedMutationAsync(CancellationToken cancellationToken, long? symbolId)
    {
        var filter = new UnresolvedSymbolFilter();
        filter.SymbolFilter = symbolId;

        // Events are drained first so both checks below see the latest order and position state.
        await DrainEventsAsync(cancellationToken).ConfigureAwait(false);

        var exitReference = orderLinkStore.FindInFlightByConid(filter.SymbolFilter);
        if (exitReference != null)
            throw new LiveBrokerMutationIndeterminateException(
                $"{Resources.Messages.mN()}{exitReference.ClientOrderId}{Resources.Messages.Cw()}{exitReference.Kind}{Resources.Messages.mn()}"
                + Resources.Messages.mO());

        // A matching position record is checked even when no in-flight order link was found.
        var pendingOrder = positionsByKey.Values.FirstOrDefault(filter.IsUnresolvedSymbolMatch);
        if (pendingOrder != null)
            throw new LiveBrokerMutationIndeterminateException(
                Resources.Messages.mN() + pendingOrder.ClientOrderId + Resources.Messages.mo());
    }

    private async Task StartPnlStreamAsync(CancellationToken cancellationToken)
    {
        var request = new AccountValuesRequest();
        request.BrokerClient = this;

        // The caller's token only cancels this wait for the lock, not the stream itself.
        await marketDataLock.WaitAsync(cancellationToken);
        try
        {
            ThrowIfDisposed();

            var running = PnlStreamTask;
            // A stream that is still running is left alone, so repeated calls start no duplicate;
            // a completed or faulted task is replaced.
            if (running != null && !running.IsCompleted)
                return;

            // The previous source is cancelled and disposed before a fresh token is made for the
            // new run.
            PnlStreamCancellation?.Cancel();
            PnlStreamCancellation?.Dispose();
            PnlStreamCancellation = new CancellationTokenSource();
            request.Cancellation = PnlStreamCancellation.Token;
            // CancellationToken.None keeps the caller's token from stopping the task; only
            // PnlStreamCancellation ends the stream.
            PnlStreamTask = Task.Run(() => request.LoadAccountValuesTask(), CancellationToken.None);
        }
        finally
        {
            marketDataLock.Release();
        }
    }

    private async Task StartExecutionStreamAsync(CancellationToken cancellationToken)
    {
        var request = new AccountRefreshRequest();
        request.Client = this;

        // This uses protectionLock, not marketDataLock, so it runs independently of the PnL stream
        // starter.
        await protectionLock.WaitAsync(cancellationToken);
        try
        {
            ThrowIfDisposed();

            var running = ExecutionStreamTask;
            if (running != null && !running.IsCompleted)
                return;

            ExecutionStreamCancellation?.Cancel();
            ExecutionStreamCancellation?.Dispose();
            ExecutionStreamCancellation = new CancellationTokenSource();
            request.CancelToken = ExecutionStreamCancellation.Token;
            ExecutionStreamTask = Task.Run(() => request.LoadAccountTask(), CancellationToken.None);
        }
        finally
        {
            protectionLock.Release();
        }
    }
}
