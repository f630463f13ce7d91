/*
 * Loads order-book depth snapshots over REST and tracks which owner each client order belongs to.
 * SendDepthRequestAsync uses seenTradeIds as a per-symbol busy marker, so only one snapshot load
 * runs per symbol at a time. It retries until the book accepts a snapshot, then queues that
 * snapshot. StartSymbolStreamAsync runs this load and logs failures. PlaceOrderAsync saves an
 * ownership record through OrderOwnershipStore and keeps it in streamsByKey; ConnectAsync2 later
 * saves it as resolved and drops the symbol mapping.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using App.Serialization;
using Microsoft.Extensions.Logging;
using Resources;

namespace WELVORO.Binance;

public sealed partial class BinanceClient :
    IDisposable,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerDepthStream,
    ILiveBrokerTradePrintStream,
    ILiveBrokerTimeInForceCapability,
    ILiveBrokerExecutionInventoryAdjustmentSource
{
    private async Task SendDepthRequestAsync(long symbolId, CancellationToken cancellationToken, bool waitIfBusy)
    {
        // TryAdd succeeds only when no other load holds this symbol. With waitIfBusy false, a
        // concurrent caller returns at once; otherwise it polls every 10 ms until the marker is
        // free.
        while (!seenTradeIds.TryAdd(symbolId, 0))
        {
            if (!waitIfBusy) return;
            await Task.Delay(10, cancellationToken).ConfigureAwait(false);
        }
        try
        {
            // There are at most 10 attempts. If every snapshot is rejected, the exception after
            // the loop is thrown.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                // If the symbol's book has been removed, the loop stops and control falls through
                // to the throw.
                if (!depthBooks.TryGetValue(symbolId, out var book)) break;
                using (var document = await SendRequestAsync(HttpMethod.Get, StringTable.ResourceText361(), new Dictionary<string, string>
                {
                    [StringTable.ResourceText54()] = RequireSymbol(symbolId).Symbol,
                    [StringTable.ResourceText273()] = StringTable.ResourceText362()
                }, false, cancellationToken).ConfigureAwait(false))
                {
                    var root = document.RootElement;
                    // The update id defaults to 0 when missing. A false result means the book
                    // rejected this snapshot, so the code waits 250 ms and retries.
                    if (book.LoadSnapshot(JsonElementExtensions.GetInt64Property(root, StringTable.ResourceText363(), 0L), ParseLevels(root.GetProperty(StringTable.ResourceText364())), ParseLevels(root.GetProperty(StringTable.ResourceText365()))))
                    {
                        var snapshot = book.Snapshot;
                        if (snapshot is not null) EnqueueDepthSnapshot(snapshot);
                        return;
                    }
                    await Task.Delay(250, cancellationToken).ConfigureAwait(false);
                }
            }
            throw new BinanceApiException(StringTable.ResourceText366(), 0, 0, null, false, null);
        }
        finally
        {
            // Releasing the marker in finally lets later loads proceed even after a throw or
            // cancellation.
            seenTradeIds.TryRemove(symbolId, out _);
        }
    }

    private async Task StartSymbolStreamAsync(long symbolId)
    {
        try
        {
            // Because waitIfBusy is false, this call does nothing if a load is already running for
            // the symbol.
            await SendDepthRequestAsync(symbolId, cancellationSource.Token, false).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Failures are logged by exception type name only and are not rethrown.
            logger?.LogWarning(StringTable.ResourceText367(), ex.GetType().Name);
        }
    }

    private async Task ConnectAsync2(string clientOrderId)
    {
        if (streamsByKey.TryGetValue(clientOrderId, out var ownership))
        {
            // The record copy is saved before it replaces the in-memory entry, so a failed save
            // leaves the entry unresolved.
            var resolved = ownership with { Unresolved = false };
            await OrderOwnershipStore.SaveAsync(resolved, CancellationToken.None).ConfigureAwait(false);
            streamsByKey[clientOrderId] = resolved;
        }
        // The mapping is removed even when no ownership entry exists.
        orderIdsByClientId.TryRemove(clientOrderId, out _);
    }

    private async Task PlaceOrderAsync(string clientOrderId, BinanceSymbol symbol, string ownerKey, string ownerName, CancellationToken cancellationToken)
    {
        var ownership = OrderOwnershipStore.CreateOwnership(clientOrderId, symbol, ownerKey, ownerName);
        // The symbol mapping is set before the awaited save, but the ownership entry is stored
        // only after the save succeeds.
        orderIdsByClientId[clientOrderId] = symbol.SymbolId;
        await OrderOwnershipStore.SaveAsync(ownership, cancellationToken).ConfigureAwait(false);
        streamsByKey[clientOrderId] = ownership;
    }
}
