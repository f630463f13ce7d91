/*
 * Answers relay requests for futures contracts, futures roll recommendations, latest quotes,
 * candle history, and price and quantity contracts. Each handler takes the client session,
 * environment id, JSON arguments and a cancellation token, and gets a SessionHandle from the
 * second item of the tuple returned by B. It builds a typed request from the arguments, calls a
 * broker-side source, and serializes the result to a JsonNode with LiveBrokerJson. Invalid input
 * or an unavailable capability is reported by throwing, with AppText messages.
 */
using WELVORO.BrokerManager.Protocol;
using WELVORO.BrokerManager.Sessions;
using WELVORO.Core;
using WELVORO.Core.Broker;
using WELVORO.Core.Futures;
using WELVORO.Core.LiveBroker;
using WELVORO.Licensing.Client;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
	private async Task<JsonNode?> HandleFuturesContractsAsync(BrokerRelayClientSession session, string envId, JsonNode? args, CancellationToken ct)
	{
		ILiveBrokerFuturesContractSource futuresContractSource = B<ILiveBrokerFuturesContractSource>(B(session, envId).Item2, AppText.FuturesBrokerEnvironmentRequired);
		LiveBrokerFuturesContractsRequest request = a<LiveBrokerFuturesContractsRequest>(args, AppText.FuturesBrokerContractsArgumentsRequired);
		string root = A(request.Root, AppText.FuturesBrokerRootRequired, AppText.FuturesBrokerContractsArgumentsRequired);
		IReadOnlyList<FuturesContractSpec> result = await futuresContractSource.GetFuturesContractsAsync(root, c(request.Exchange), ct);
		return LiveBrokerJson.SerializeToNode(new LiveBrokerFuturesContractsResponse
		{
			Contracts = result.Take(500).Select(LiveBrokerFuturesContractDto.From).ToList()
		});
	}

	private async Task<JsonNode?> HandleFuturesRollAsync(BrokerRelayClientSession session, string envId, JsonNode? args, CancellationToken ct)
	{
		ILiveBrokerFuturesContractSource result = B<ILiveBrokerFuturesContractSource>(B(session, envId).Item2, AppText.FuturesBrokerEnvironmentRequired);
		LiveBrokerFuturesRollRequest request = a<LiveBrokerFuturesRollRequest>(args, AppText.FuturesBrokerRollArgumentsRequired);
		string root = A(request.Root, AppText.FuturesBrokerRootRequired, AppText.FuturesBrokerRollArgumentsRequired);
		FuturesRollPolicy policy;
		// ToPolicy may throw InvalidDataException on bad preferences. It is rethrown as
		// InvalidOperationException, with the preferences message prefixed to the original text,
		// matching the exception type used by the other checks here.
		try
		{
			policy = request.ToPolicy();
		}
		catch (InvalidDataException ex)
		{
			throw new InvalidOperationException(AppText.FuturesBrokerInvalidPreferences + ex.Message);
		}
		FuturesRollRecommendation recommendation = await result.GetFuturesRollRecommendationAsync(root, c(request.Exchange), policy, ct);
		return LiveBrokerJson.SerializeToNode(LiveBrokerFuturesRollRecommendationDto.From(recommendation));
	}

	private async Task<JsonNode?> HandleLatestQuoteAsync(BrokerRelayClientSession session, string envId, JsonNode? args, CancellationToken ct)
	{
		SessionHandle handle = B(session, envId).Item2;
		ILiveBrokerLatestQuoteSource latestQuoteSource = B<ILiveBrokerLatestQuoteSource>(handle, AppText.Alpaca_LatestQuoteUnavailable);
		// A source that implements the interface can still report that latest quotes are
		// unsupported, so this flag is checked before any request is made.
		if (!latestQuoteSource.SupportsLatestQuote)
		{
			throw b(handle, AppText.Alpaca_LatestQuoteUnavailable);
		}
		LiveBrokerSymbolRequest liveBrokerSymbolRequest = a<LiveBrokerSymbolRequest>(args, AppText.Alpaca_LatestQuoteInvalidArguments);
		// Symbol ids of zero or below are rejected before the source is called.
		if (liveBrokerSymbolRequest.SymbolId <= 0)
		{
			throw new InvalidOperationException(AppText.BrokerLiveDataSymbolNotResolved);
		}
		LiveBrokerLatestQuote result = await latestQuoteSource.GetLatestQuoteAsync(liveBrokerSymbolRequest.SymbolId, ct);
		// A null quote is not an error; it is returned as a response whose Quote is null. Only a
		// non-null quote is validated against the requested symbol id.
		if (result != null)
		{
			result.Validate(liveBrokerSymbolRequest.SymbolId);
		}
		return LiveBrokerJson.SerializeToNode(new LiveBrokerLatestQuoteResponse
		{
			Quote = result
		});
	}

	private async Task<JsonNode?> HandleHistoryAsync(BrokerRelayClientSession session, string envId, JsonNode? args, CancellationToken ct)
	{
		SessionHandle handle = B(session, envId).Item2;
		LiveBrokerHistoryRequest request = a<LiveBrokerHistoryRequest>(args, AppText.Alpaca_HistoryInvalidArguments);
		// The work is wrapped in a delegate and passed to A together with the handle, so it runs
		// with the token innerCt it is given rather than ct.
		Func<CancellationToken, Task<JsonNode?>> operation = async delegate(CancellationToken innerCt)
		{
			BrokerSessionType val = handle.Session;
			List<MarketCandle> candles;
			// Live sessions fetch candles from the broker client using the requested timeframe and
			// range. Simulation sessions read stored candles. Any other session type throws.
			if (val != BrokerSessionType.Simulation)
			{
				if (val != BrokerSessionType.Live)
				{
					throw new InvalidOperationException(AppText.BrokerSessionUnavailable_ModeNotActive);
				}
				candles = await handle.BrokerClient.GetCandlesAsync(request.SymbolId, request.Timeframe, request.From, request.To, innerCt);
			}
			else
			{
				if (handle.SimulationEngine == null)
				{
					throw new InvalidOperationException(AppText.Simulation_NotAttachedError);
				}
				// Stored simulation candles are looked up by engine id and symbol id only, so
				// Timeframe, From and To do not affect this branch.
				candles = SimulationDataStore.Instance.GetCandles(handle.SimulationEngine.EngineId, request.SymbolId);
			}
			return LiveBrokerJson.SerializeToNode(new LiveBrokerHistoryResponse
			{
				Candles = candles
			});
		};
		return await A(handle, AppText.Alpaca_HistoryInvalidArguments, operation, ct);
	}

	private async Task<JsonNode?> HandlePriceContractAsync(BrokerRelayClientSession session, string envId, JsonNode? args, CancellationToken ct)
	{
		SessionHandle handle = B(session, envId).Item2;
		LiveBrokerSymbolRequest request = a<LiveBrokerSymbolRequest>(args, AppText.BrokerLiveDataInvalidArguments);
		// Here the symbol id goes to the broker client without the range check used for latest
		// quotes, and the returned contract is serialized directly.
		LiveBrokerPriceContract priceContract = await handle.BrokerClient.GetPriceContractAsync(request.SymbolId, ct);
		return LiveBrokerJson.SerializeToNode(priceContract);
	}

	private async Task<JsonNode?> HandleQuantityContractAsync(BrokerRelayClientSession session, string envId, JsonNode? args, CancellationToken ct)
	{
		SessionHandle handle = B(session, envId).Item2;
		LiveBrokerSymbolRequest request = a<LiveBrokerSymbolRequest>(args, AppText.BrokerLiveDataInvalidArguments);
		LiveBrokerQuantityContract quantityContract = await handle.BrokerClient.GetQuantityContractAsync(request.SymbolId, ct);
		return LiveBrokerJson.SerializeToNode(quantityContract);
	}
}
