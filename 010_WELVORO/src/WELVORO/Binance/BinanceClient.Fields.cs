/*
 * Manages Binance market-data WebSocket connections and the topic subscriptions carried over them.
 * Shard 0 uses marketSocket and every other shard has its own socket in shardSockets. AssignShard
 * places each new key on the lowest shard still under BinanceMarketStreamNameLimit. The public
 * subscribe and unsubscribe methods pass symbol ids and a topic string from the resource table to
 * ChangeSubscriptionsAsync or ApplySubscriptionAsync. Depth books are cached per symbol id and
 * read back as snapshots.
 */
namespace WELVORO.Binance;

using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Data;
using App.Serialization;
using BinanceResources = global::Resources.BinanceResources;

/// <summary>
/// Binance implementation of the live broker contract.
/// </summary>
public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource
{
	/// <summary>
	/// Maximum number of keys one shard may hold; AssignShard moves past any shard whose count has
	/// reached this value.
	/// </summary>
	private const int    BinanceMarketStreamNameLimit             = 1024;

	/// <summary>
	/// Socket for shard 0 only; sockets for higher shards are kept in shardSockets.
	/// </summary>
	private ClientWebSocket? marketSocket;
	private Func<CancellationToken, Task<ClientWebSocket>>? marketSocketConnector;
	private readonly ConcurrentDictionary<int, ClientWebSocket> shardSockets = new();
	private TimeSpan marketControlInterval = TimeSpan.FromMilliseconds(120);
	private readonly ConcurrentDictionary<string, int> marketSubscriptions = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Read by GetDepthSnapshot and cleared per symbol through the callback that
	/// UnsubscribeDepthAsync passes.
	/// </summary>
	private readonly ConcurrentDictionary<long, DepthBuilder> depthBooks = new();

	internal Func<CancellationToken, Task<ClientWebSocket>>? MarketSocketConnector
	{
		get => marketSocketConnector;
		set => marketSocketConnector = value;
	}

	internal TimeSpan MarketControlInterval
	{
		get => marketControlInterval;
		set => marketControlInterval = value;
	}

	/// <summary>Whether any symbol has an active market-data topic.</summary>
	private bool HasMarketSubscriptions => !marketSubscriptions.IsEmpty;

	/// <summary>Whether every active stream shard has an open WebSocket connection.</summary>
	private bool MarketStreamsConnected =>
		marketSocket?.State == WebSocketState.Open &&
		clientOrderIds.Values.Distinct().All(IsStreamOpen);

	/// <summary>
	/// Returns null when a shard above 0 has no socket in shardSockets.
	/// </summary>
	private ClientWebSocket? GetShardSocket(int marketShard) =>
		marketShard == 0 ? marketSocket : shardSockets.GetValueOrDefault(marketShard);

	private bool IsStaleSocket(ClientWebSocket socket)
	{
		if (marketSocket == socket) return true;
		return shardSockets.Values.Any(active => active == socket);
	}

	/// <summary>
	/// A key that is already known keeps its shard. A new key is counted against the current shard
	/// totals and takes the lowest index still under the limit. For example, if shard 0 holds 1024
	/// keys and shard 1 holds 3, the key goes to shard 1. If shard 0 later drops to 1023, the next
	/// new key goes back to shard 0.
	/// </summary>
	private int AssignShard(string key)
	{
		if (clientOrderIds.TryGetValue(key, out var existing))
			return existing;
		var counts = clientOrderIds.Values
			.GroupBy(shard => shard)
			.ToDictionary(group => group.Key, group => group.Count());
		var assigned = 0;
		while (counts.GetValueOrDefault(assigned) >= BinanceMarketStreamNameLimit)
			assigned++;
		// Recording the key here makes a repeat call for the same key return this shard from the
		// early exit.
		clientOrderIds[key] = assigned;
		return assigned;
	}

	private void CloseAllSockets()
	{
		var connection = marketSocket;
		// The field is cleared before the abort, so GetShardSocket(0) stops returning the socket
		// being torn down.
		marketSocket = null;
		connection?.Abort();
		connection?.Dispose();
		// Works on a snapshot of the dictionary. The TryRemove check lets only the caller that
		// removed an entry abort and dispose that socket.
		var secondaryConnections = shardSockets.ToArray();
		for (var index = 0; index < secondaryConnections.Length; index++)
		{
			var (shard, secondaryConnection) = secondaryConnections[index];
			if (!shardSockets.TryRemove(shard, out _))
				continue;
			secondaryConnection.Abort();
			secondaryConnection.Dispose();
		}
	}

	/// <summary>
	/// Each socket sends a keep-alive every 20 seconds, with a 20-second keep-alive timeout.
	/// </summary>
	private static ClientWebSocket CreateSocket() => new()
	{
		Options =
		{
			KeepAliveInterval = TimeSpan.FromSeconds(20),
			KeepAliveTimeout = TimeSpan.FromSeconds(20),
		},
	};

	public Task SubscribeSpotsAsync(IEnumerable<long> symbolIds, bool includeTimestamp = true, CancellationToken cancellationToken = default)
	{
		return ChangeSubscriptionsAsync(symbolIds, BinanceResources.StringTable.ResourceText20(), cancellationToken);
	}

	public Task UnsubscribeSpotsAsync(IEnumerable<long> symbolIds, CancellationToken cancellationToken = default) =>
		ApplySubscriptionAsync(symbolIds, BinanceResources.StringTable.ResourceText20(), cancellationToken, null);

	public Task SubscribeMinuteBarsAsync(IEnumerable<long> symbolIds, CancellationToken cancellationToken = default) =>
		ChangeSubscriptionsAsync(symbolIds, BinanceResources.StringTable.ResourceText21(), cancellationToken);

	public Task UnsubscribeMinuteBarsAsync(IEnumerable<long> symbolIds, CancellationToken cancellationToken = default) =>
		ApplySubscriptionAsync(symbolIds, BinanceResources.StringTable.ResourceText21(), cancellationToken, null);

	public Task SubscribeTradePrintsAsync(long symbolId, CancellationToken cancellationToken = default) =>
		ChangeSubscriptionsAsync(new[] { symbolId }, BinanceResources.StringTable.ResourceText22(), cancellationToken);

	public Task UnsubscribeTradePrintsAsync(long symbolId, CancellationToken cancellationToken = default) =>
		ApplySubscriptionAsync(new[] { symbolId }, BinanceResources.StringTable.ResourceText22(), cancellationToken, null);

	public async Task SubscribeDepthAsync(long symbolId, int maxLevels, CancellationToken cancellationToken = default)
	{
		// Applies the depth topic first, then calls the overload that takes the level count.
		await ApplySubscriptionAsync(new[] { symbolId }, BinanceResources.StringTable.ResourceText24(), cancellationToken, null).ConfigureAwait(false);
		await SubscribeDepthAsync(symbolId, cancellationToken, maxLevels).ConfigureAwait(false);
	}

	public Task UnsubscribeDepthAsync(long symbolId, CancellationToken cancellationToken = default)
	{
		var symbol = RequireSymbol(symbolId).Symbol.ToLowerInvariant() + BinanceResources.StringTable.ResourceText23();
		return ApplySubscriptionAsync(
			new[] { symbolId },
			BinanceResources.StringTable.ResourceText24(),
			cancellationToken,
			() => depthBooks.TryRemove(symbolId, out var _));
	}

	public DepthSnapshot? GetDepthSnapshot(long symbolId)
	{
		// Returns null for any symbol that has no cached depth book.
		return !depthBooks.TryGetValue(symbolId, out var book) ? null : book.Snapshot;
	}
}
