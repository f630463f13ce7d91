/*
 * Reconciles buffered execution events with deals already on record and with broker position
 * snapshots, then turns them into execution/order pairs. Events are grouped by symbol, each group
 * is checked against the stored deals and the broker net quantity, and any mismatch throws. Events
 * are then applied in their original buffer order. The buffer is cleared and hasSession is set. A
 * small helper swaps in a fresh connected signal.
 */
using System.Text.Json;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Alpaca;

/// <summary>
/// Provides methods for interacting with the Alpaca API to manage trading accounts, market data, orders, and
/// positions.
/// </summary>
public sealed partial class AlpacaClient :
	ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
	ILiveBrokerAccountValuesSource,
	ILiveBrokerEquityHistorySource,
	IDisposable,
	ILiveBrokerMinuteBarStream,
	ILiveBrokerMarketDataContinuitySource,
	ILiveBrokerLatestQuoteSource,
	ILiveBrokerCapabilityGate,
	ILiveBrokerPositionProtectionCapabilities,
	ILiveBrokerNativeProtectionExecutionSource,
	ILiveBrokerProtectionOrderSource,
	ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
	ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
	ILiveBrokerOwnedExitOrderProbe,
	ILiveBrokerProtectionResizePolicy
{
	private IReadOnlyList<ExecutionOrderPair> BuildExecutionEvents()
	{
		// An empty buffer still marks the session as established.
		if (bufferedExecutionEvents.Count == 0)
		{
			hasSession = true;
			return Array.Empty<ExecutionOrderPair>();
		}

		var knownFlags = new bool[bufferedExecutionEvents.Count];
		var knownDealIds = new long[bufferedExecutionEvents.Count];
		var lastKnownIndexBySymbol = new Dictionary<long, int>();
		// Each event keeps its buffer index so per-symbol results can be written back into the
		// flat arrays. Grouping keeps buffer order within each symbol.
		var groups = bufferedExecutionEvents.Select((item, index) => (item, index)).GroupBy(entry => entry.item.SymbolId);
		foreach (var group in groups)
		{
			// A symbol with no protection snapshot is treated as flat (zero).
			decimal brokerQuantity = orderProtections.TryGetValue(group.Key, out var snapshot)
				? snapshot.NetQuantity
				: decimal.Zero;

			var entries = group.ToArray();
			bool hasUnknown = false;
			int lastKnownIndex = -1;
			for (int position = 0; position < entries.Length; position++)
			{
				var entry = entries[position];
				var deal = ToDealRecord(BuildDeal(entry.item.Order, entry.item.SymbolId, entry.item.EventData, entry.item.EventTimestampUtc), Resources.Messages.Dm());
				// A rebuilt deal must equal the stored deal with the same id. Known deals must
				// also come before any unknown deal for the symbol, or the method throws.
				if (dealsById.TryGetValue(deal.DealId, out var knownDeal))
				{
					if (knownDeal != deal)
						throw new AlpacaApiException($"{Resources.Messages.DN()}{deal.DealId}{Resources.Messages.cv()}");

					if (hasUnknown)
						throw new AlpacaApiException($"{Resources.Messages.Dn()}{group.Key}{Resources.Messages.DO()}");

					knownFlags[entry.index] = true;
					knownDealIds[entry.index] = deal.DealId;
					lastKnownIndex = entry.index;
				}
				else
				{
					hasUnknown = true;
				}
			}

			// With no known deals, the first event's implied prior quantity must match the broker.
			// In crypto mode a buy that is closing the position is also accepted.
			if (lastKnownIndex < 0)
			{
				if (entries[0].item.ImpliedPriorQuantity != brokerQuantity
					&& (!UseCrypto || !IsPositionClosing(entries[0].item, brokerQuantity)))
					throw new AlpacaApiException($"{Resources.Messages.Dn()}{group.Key}{Resources.Messages.Dq()}{brokerQuantity}{Resources.Messages.DQ()}");

				continue;
			}

			var lastKnown = bufferedExecutionEvents[lastKnownIndex];
			// The last known event's resulting quantity must equal the broker net quantity.
			if (lastKnown.ResultingQuantity != brokerQuantity)
				throw new AlpacaApiException($"Unmatched Alpaca trade history leaves position {group.Key} at {lastKnown.ResultingQuantity}, broker at {brokerQuantity}.");

			lastKnownIndexBySymbol[group.Key] = lastKnownIndex;
		}

		var results = new List<ExecutionOrderPair>(bufferedExecutionEvents.Count);
		for (int index = 0; index < bufferedExecutionEvents.Count; index++)
		{
			var buffered = bufferedExecutionEvents[index];
			bool isKnown = knownFlags[index];
			bool isLastKnown = isKnown && lastKnownIndexBySymbol[buffered.SymbolId] == index;
			PositionChange? change = null;
			// Only unknown events and the last known event per symbol carry a position change, so
			// earlier known events apply no snapshot.
			if (!isKnown || isLastKnown)
			{
				// A flat result gets a zero average price. Otherwise the snapshot average is used,
				// falling back to a value read from the event data.
				decimal averagePrice = buffered.ResultingQuantity == decimal.Zero
					? decimal.Zero
					: orderProtections.TryGetValue(buffered.SymbolId, out var snapshot)
						? snapshot.AverageEntryPrice
						: GetPositiveDecimal(buffered.EventData, Resources.Messages.o(), Resources.Messages.cO());
				change = new PositionChange(buffered.SymbolId, buffered.ResultingQuantity, new PositionSnapshot(buffered.ResultingQuantity, averagePrice));
			}

			if (!ApplyExecutionUpdate(buffered.Order, buffered.EventName, buffered.EventTimestampUtc, buffered.ExecutionIdentity, buffered.EventData, change, !isKnown, isKnown, out PositionChange? applied))
				continue;

			TrackOrderWithLegs(buffered.Order);
			var executionEvent = BuildExecutionEvent(buffered.EventName, buffered.Order, applied, buffered.EventData, buffered.ExecutionIdentity, buffered.EventTimestampUtc);
			// A known event is returned with an empty error code and no position. Its deal id is
			// removed so it cannot match again.
			if (isKnown)
				executionEvent.ErrorCode = "";

			results.Add(new ExecutionOrderPair(executionEvent, buffered.Order));
			if (!isKnown)
				continue;

			executionEvent.Position = null;
			dealsById.Remove(knownDealIds[index]);
		}

		bufferedExecutionEvents.Clear();
		hasSession = true;
		return results;
	}
	private static bool IsPositionClosing(BufferedExecutionEvent execution, decimal brokerQuantity)
	{
		// Only buys count. For example, resulting 5, broker 2 and open quantity 3 give a
		// difference of 3, which is at most 3, so the result is true.
		if (execution.Order.Side == ProtoOATradeSide.Buy)
		{
			if (brokerQuantity < decimal.Zero)
				return false;

			decimal openQuantity = GetPositiveDecimal(execution.EventData, "openQuantity", "quantity");
			var difference = execution.ResultingQuantity - brokerQuantity;
			return difference > decimal.Zero && difference <= openQuantity;
		}

		return false;
	}
	private void RenewRefreshSignal()
	{
		// The new source is installed before the old one completes, so woken waiters see the fresh
		// signal.
		var previous = connectedSignal;
		connectedSignal = CreateCompletionSource();
		previous.TrySetResult(true);
	}
}
