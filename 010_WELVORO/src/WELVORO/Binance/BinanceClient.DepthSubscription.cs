/*
 * Subscribes a symbol to order-book depth updates while keeping one depth book per symbol, and
 * measures the offset between server and local clocks. The subscription takes depthLock and then
 * marketLock, and releases them in the reverse order. The clock offset is written to
 * sequenceCounter with an atomic exchange.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using App.Serialization;
using OpenAPI.Net;
using Resources;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : WELVORO.Core.LiveBroker.ILiveBrokerAccountValuesSource, IDisposable, WELVORO.Core.LiveBroker.ILiveBrokerMinuteBarStream, WELVORO.Core.LiveBroker.ILiveBrokerMarketDataContinuitySource, WELVORO.Core.LiveBroker.ILiveBrokerDepthStream, WELVORO.Core.LiveBroker.ILiveBrokerTradePrintStream, WELVORO.Core.LiveBroker.ILiveBrokerTimeInForceCapability, WELVORO.Core.LiveBroker.ILiveBrokerExecutionInventoryAdjustmentSource
{
	// Subscribes the symbol's depth stream and keeps one depth book per symbol.
	// On failure the previous book (if any) is restored.
	public async Task SubscribeDepthAsync(long symbolId, CancellationToken cancellationToken, int depth)
	{
		string streamName = RequireSymbol(symbolId).Symbol.ToLowerInvariant() + StringTable.ResourceText23();
		// The requested depth is clamped to 1..100, so 0 becomes 1 and 500 becomes 100.
		int levels = Math.Clamp(depth, 1, 100);
		await depthLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			await marketLock.WaitAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				DepthBuilder existingBook = depthBooks.GetValueOrDefault(symbolId);
				// An existing book is reused rather than replaced, so its levels and contents
				// carry over when a symbol is subscribed again.
				DepthBuilder book = existingBook ?? new DepthBuilder(symbolId, levels);
				// The book is registered before the request is sent, which is why the catch below
				// has to undo the registration.
				depthBooks[symbolId] = book;
				try
				{
					await SendRequestAsync(new[] { streamName }, cancellationToken, () => SendDepthRequestAsync(symbolId, cancellationToken, true)).ConfigureAwait(false);
					// Levels only grow: a book already at 50 that is asked for 20 stays at 50.
					book.Levels = Math.Max(book.Levels, levels);
				}
				catch
				{
					if (existingBook != null)
						depthBooks[symbolId] = existingBook;
					else
						depthBooks.TryRemove(symbolId, out _);
					throw;
				}
			}
			finally
			{
				marketLock.Release();
			}
		}
		finally
		{
			depthLock.Release();
		}
	}

	// Measures the offset between server time and local time using the request's round-trip midpoint.
	private async Task RunSessionAsync(CancellationToken cancellationToken)
	{
		// Local time is taken before the request so that half the round trip can be measured.
		long requestStartMs = new DateTimeOffset(clock()).ToUnixTimeMilliseconds();
		using JsonDocument document = await SendRequestAsync(HttpMethod.Get, StringTable.ResourceText263(), null, false, cancellationToken).ConfigureAwait(false);
		long nowMs = new DateTimeOffset(clock()).ToUnixTimeMilliseconds();
		// With the request started at 1000 and finished at 1200, the midpoint is 1100, so a server
		// time of 1500 gives an offset of 400.
		Interlocked.Exchange(ref sequenceCounter, JsonElementExtensions.GetInt64Property(document.RootElement, StringTable.ResourceText264(), 0L) - (requestStartMs + (nowMs - requestStartMs) / 2L));
	}
}
