/*
 * Connects or reconnects the stream, then takes an account and order snapshot, retrying while
 * trades arrive during the resync. Under adjustmentLock it marks listening, then restores order
 * ownership, connects and starts listening. It then brackets an account refresh and order resync
 * between two identical requests, keeping the result only if lastTradeId is unchanged.
 */
using System.Net.Http;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using App.Serialization;
using Resources;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource
{
	private async Task ConnectWebSocketAsync(CancellationToken cancellationToken, bool reconnect)
	{
		// Reset before any network call; lastDepthSequence advances on every entry.
		lock (adjustmentLock)
		{
			faultRaised = false;
			isListening = true;
			lastDepthSequence++;
		}

		try
		{
			await RestoreOrderOwnershipAsync(cancellationToken).ConfigureAwait(false);
			await ConnectWebSocketAsync2(cancellationToken, reconnect).ConfigureAwait(false);
			await ListenAsync(cancellationToken).ConfigureAwait(false);

			// At most eight tries, each reading lastTradeId before the first request.
			for (int attempt = 0; attempt < 8; attempt++)
			{
				long generation;
				lock (adjustmentLock)
				{
					generation = lastTradeId;
				}

				using JsonDocument snapshot = await SendRequestAsync(HttpMethod.Get, StringTable.ResourceText263(), null, false, cancellationToken).ConfigureAwait(false);
				long firstId = JsonElementExtensions.GetInt64Property(snapshot.RootElement, StringTable.ResourceText264(), 0L);

				await RefreshAccountAsync(cancellationToken, true).ConfigureAwait(false);
				await ResyncTrackedOrdersAsync(cancellationToken).ConfigureAwait(false);

				using JsonDocument confirmation = await SendRequestAsync(HttpMethod.Get, StringTable.ResourceText263(), null, false, cancellationToken).ConfigureAwait(false);
				long lastId = JsonElementExtensions.GetInt64Property(confirmation.RootElement, StringTable.ResourceText264(), 0L);

				// A missing id, which reads as 0, or a second id below the first throws at once
				// rather than retrying.
				if (firstId <= 0 || lastId < firstId)
				{
					throw new BinanceApiException(StringTable.ResourceText265(), 0, 0, null, false, null);
				}

				lock (adjustmentLock)
				{
					if (!isStarted)
					{
						throw new BinanceApiException(StringTable.ResourceText266(), 0, 0, null, false, null);
					}

					// A changed lastTradeId means a trade arrived mid-resync, so the loop tries
					// again.
					if (generation != lastTradeId)
					{
						continue;
					}

					firstDepthSequence = firstId;
					lastEventTicks = lastId;
					isListening = false;
					faultRaised = true;
					return;
				}
			}

			// Reached only when all eight tries saw lastTradeId change.
			throw new BinanceApiException(StringTable.ResourceText267(), 0, 0, null, false, null);
		}
		finally
		{
			// Runs on every exit, including exceptions and cancellation.
			lock (adjustmentLock)
			{
				isListening = false;
			}
		}
	}
}
