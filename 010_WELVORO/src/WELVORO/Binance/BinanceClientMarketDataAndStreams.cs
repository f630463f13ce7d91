/*
 * Adds market stream subscriptions for symbol ids while holding two locks. Each stream name keeps
 * a reference count. Subscribe commands go out over sharded WebSocket connections. On any failure,
 * SendRequestAsync restores the snapshotted counts and ids and aborts the shards it touched.
 */
using System.IO;
using System.Net.WebSockets;
using WELVORO.Core.LiveBroker;
using BinanceResources = global::Resources.BinanceResources;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, IDisposable, ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream,
    ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource
{
    private async Task ChangeSubscriptionsAsync(IEnumerable<long> ids, string suffix, CancellationToken cancellationToken)
    {
        // Duplicate ids are collapsed so one call adds at most one count per stream; each name is
        // the lowercased symbol followed by the suffix.
        string[] names = ids.Distinct().Select(id => this.RequireSymbol(id).Symbol.ToLowerInvariant() + suffix)
            .ToArray();
        if (names.Length == 0) return;
        // depthLock is taken before marketLock, and the nested finally blocks release them in
        // reverse order.
        await this.depthLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await this.marketLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try { await this.SendRequestAsync(names, cancellationToken, null).ConfigureAwait(false); }
            finally { this.marketLock.Release(); }
        }
        finally { this.depthLock.Release(); }
    }

    private async Task SendRequestAsync(string[] names, CancellationToken cancellationToken, Func<Task>? onConnected)
    {
        (string Name, int Count, int? PreviousId)[] entries = names.Select(this.GetOrderSnapshot).ToArray();
        HashSet<int> openIds = [];
        List<(string Name, int Shard)> pending = [];
        try
        {
            foreach ((string name, int count, int? _) in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // count is the snapshot value, so 0 becomes 1 and the name goes on to shard
                // assignment, while 2 becomes 3 and nothing further happens for that name.
                this.marketSubscriptions[name] = count + 1;
                if (count > 0) continue;
                int shard = this.AssignShard(name);
                openIds.Add(shard);
                // Only names whose shard socket is already open are queued for an explicit command
                // after ConnectMarketStreamsAsync.
                if (this.GetShardSocket(shard)?.State != WebSocketState.Open) continue;
                pending.Add((name, shard));
            }
            await this.ConnectMarketStreamsAsync(cancellationToken).ConfigureAwait(false);
            foreach ((string name, int shard) in pending)
            {
                await this.SendCommandAsync(BinanceResources.StringTable.ResourceText262(), new[] { name }, cancellationToken,
                    this.GetShardSocket(shard) ??
                    throw new IOException(BinanceResources.StringTable.ResourceText384())).ConfigureAwait(false);
            }
            if (onConnected != null)
                await onConnected().ConfigureAwait(false);
        }
        catch
        {
            // Each name's count returns to its snapshot, or is removed if it was zero, and any
            // earlier client order id is restored.
            foreach ((string name, int count, int? previousId) in entries)
            {
                _ = this.clientOrderIds.TryRemove(name, out _);
                if (count <= 0) _ = this.marketSubscriptions.TryRemove(name, out _);
                else this.marketSubscriptions[name] = count;
                if (previousId.HasValue) this.clientOrderIds[name] = previousId.GetValueOrDefault();
            }
            foreach (int shard in openIds)
            {
                ClientWebSocket? socket = this.GetShardSocket(shard);
                socket?.Abort();
            }
            // A bare throw keeps the original exception and stack trace for the caller.
            throw;
        }
    }
}
