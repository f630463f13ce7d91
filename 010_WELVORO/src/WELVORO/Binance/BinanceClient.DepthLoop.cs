/*
 * Forwards queued depth snapshots to the registered handler on a background loop, and serializes
 * market-stream connection behind marketLock.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using Microsoft.Extensions.Logging;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource
{
    private async Task RunDepthLoopAsync()
    {
        try
        {
            await foreach (var (snapshot, generation) in depthChannel.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                // Drops snapshots after close or when their tag no longer equals lastMessageTicks,
                // e.g. one tagged 5 while the field holds 6.
                if (isClosed || generation != Interlocked.Read(ref lastMessageTicks))
                    continue;
                try
                {
                    depthSnapshotHandler?.Invoke(this, snapshot);
                }
                catch (Exception ex)
                {
                    // A throwing handler is logged by exception type name and the loop moves on to
                    // the next snapshot.
                    logger?.LogWarning(Resources.StringTable.ResourceText260(), ex.GetType().Name);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure while reading the channel ends the loop.
            logger?.LogWarning(Resources.StringTable.ResourceText261(), ex.GetType().Name);
        }
    }

    private async Task ConnectMarketStreamsSerializedAsync(CancellationToken cancellationToken)
    {
        // If cancelled while waiting, the lock is never held, so the release in finally is not
        // reached.
        await marketLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await ConnectMarketStreamsAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            marketLock.Release();
        }
    }
}
