using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Binance;

/// <summary>
/// The Binance client is a live broker client: its symbol names, order history and recent deals
/// under the names and argument order ILiveBrokerClient gives them, and its other members as they stand.
/// </summary>
public sealed partial class BinanceClient : ILiveBrokerClient
{
    async Task<string?> ILiveBrokerClient.GetSymbolNameAsync(long symbolId, CancellationToken cancellationToken) =>
        await ResolveSymbolNameAsync(symbolId, cancellationToken).ConfigureAwait(false);

    Task<IReadOnlyList<ProtoOADeal>> ILiveBrokerClient.GetRecentDealHistoryAsync(long fromTimestamp, long toTimestamp, int limit, CancellationToken cancellationToken) =>
        GetRecentDealsAsync(toTimestamp, fromTimestamp, cancellationToken, limit);

    Task<IReadOnlyList<ProtoOAOrder>> ILiveBrokerClient.GetOrderHistoryAsync(long fromTimestamp, long toTimestamp, int limit, CancellationToken cancellationToken) =>
        GetOrderHistoryAsync(toTimestamp, fromTimestamp, cancellationToken, limit);

    /// <summary>Binance publishes no pre-trade broker margin; the call throws before any task exists.</summary>
    public Task<ProtoOAExpectedMarginRes> GetExpectedMarginAsync(long symbolId, IReadOnlyCollection<long> volumeLots, CancellationToken cancellationToken) =>
        throw new NotSupportedException("Binance never publishes pre-trade broker margin.");
}
