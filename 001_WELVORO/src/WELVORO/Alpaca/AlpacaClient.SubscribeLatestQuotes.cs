/*
 * Adds latest-quote subscriptions for a set of symbol ids and starts the stream for them.
 * Duplicate ids are dropped first, and the input is checked before any shared state is touched.
 * The unsubscribeGate semaphore is held while the code checks what is needed, refreshes, records
 * tickers and starts the stream. If starting fails, the id-ticker pairs this call recorded are
 * removed from OwnedSymbolNamesById and the exception is rethrown.
 */
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Text.Json;

using WELVORO.Core.LiveBroker;
using WELVORO.Engine.Native;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource,
                                    ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream,
                                    ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource,
                                    ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities,
                                    ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource,
                                    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
                                    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
                                    ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    private async Task SubscribeLatestQuotesAsync(IEnumerable<long> symbolIds, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);

        if (!isConnected)
            throw new InvalidOperationException(Resources.Messages.lR());

        // Duplicate ids are removed so each symbol is handled once; for example, ids 5, 5 and 9
        // become 5 and 9.
        var ids = symbolIds.Distinct().ToArray();

        // Empty input returns at once, before id validation and without taking the gate.
        if (ids.Length == 0)
            return;

        if (ids.Any(id => id <= 0L))
            throw new ArgumentOutOfRangeException(Resources.Messages.lr(),
                                                     Resources.Messages.lS());

        var entries = ids.Select(GetPositionSymbol).ToArray();

        // Every exit after this point, including the early return below, releases the gate in the
        // finally block.
        await unsubscribeGate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // If no entry needs registration, the call returns without refreshing or starting.
            var pending = entries.Where(NeedsQuoteRegistration).ToArray();

            if (pending.Length == 0)
                return;

            await RefreshAsync(cancellationToken).ConfigureAwait(false);

            // Only entries for which RegisterQuoteTicker returns true are kept, so a rollback
            // removes only pairs that this call added.
            var registered = pending.Where(RegisterQuoteTicker)
                                    .Select(entry => new KeyValuePair<long, string>
                                                (entry.SymbolId, entry.Symbol.Ticker)).ToArray();

            Exception? failure = null;

            try
            {
                await StartAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Orders.WebSocketCanceledException)
            {
                foreach (var pair in registered)
                    OwnedSymbolNamesById.TryRemove(pair);

                throw;
            }
            catch (Orders.WebSocketStateException)
            {
                foreach (var pair in registered)
                    OwnedSymbolNamesById.TryRemove(pair);

                throw;
            }
            catch (Exception exception)
            {
                failure = exception;
            }

            if (failure is not null)
            {
                foreach (var pair in registered)
                    OwnedSymbolNamesById.TryRemove(pair);

                await StopAsync().ConfigureAwait(false);

                // The original exception is rethrown with its stack trace kept.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }
        finally
        {
            unsubscribeGate.Release();
        }
    }
}
