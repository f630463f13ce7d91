/*
 * Helper classes for a partial broker client that carry captured state into LINQ predicates and
 * async work for closing positions and amending stop-loss and take-profit levels. Most of the
 * logic is in AmendDispatch.AmendProtectionAsync, which converts the requested levels, holds the
 * client's stream gate, reloads the order index, fetches the position and its orders, and builds
 * an exit plan. From that plan it either submits protection orders split by entry order or queues
 * an unchanged OrderReplaced event. PositionSliceFactory and EntryOrderMatcher work out per-entry
 * quantities for that split, and the smaller classes hold ids, flags or tokens for filters.
 */
using WELVORO.Core.LiveBroker;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Alpaca;

#pragma warning disable CS0618

public sealed partial class AlpacaClient
	: ILiveBrokerMinuteBarStream,
	  ILiveBrokerMarketDataContinuitySource,
	  ILiveBrokerLatestQuoteSource,
	  ILiveBrokerCapabilityGate,
	  ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
	  ILiveBrokerPositionProtectionCapabilities,
	  ILiveBrokerAccountValuesSource,
	  ILiveBrokerEquityHistorySource,
	  ILiveBrokerNativeProtectionExecutionSource,
	  ILiveBrokerProtectionOrderSource,
	  ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
	  ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
	  ILiveBrokerOwnedExitOrderProbe,
	  IDisposable,
ILiveBrokerProtectionResizePolicy
{
	private sealed class OrderLookup
	{
		public long TargetEntryOrderId;

		/// <summary>
		/// True for every order whose entry order id differs from the target, so filtering with it
		/// drops the target entry's orders.
		/// </summary>
		internal bool IsOtherEntryOrder(Orders.BrokerOrder order)
		{
			return order.EntryOrderId != TargetEntryOrderId;
		}
	}

	private sealed class ClosePositionContext
	{
		public AlpacaClient Owner;
		public long OrderId;
		public long? EntryOrderId;
		public CancellationToken CancelToken;
		public ProtoOATradeSide? Side;
		public bool? HasProtectionOverride;
	}

	private sealed class CancellationFlag
	{
		public bool IsCancelled;

		/// <summary>
		/// One-way flag: nothing shown here resets IsCancelled to false.
		/// </summary>
		internal void Cancel()
		{
			IsCancelled = true;
		}
	}

	private sealed class CloseOrderFilter
	{
		public long CloseOrderId;

		/// <summary>
		/// Matches a close record only when its CloseOrderId equals the captured id exactly.
		/// </summary>
		internal bool MatchesCloseOrder(Orders.CloseOrderRecord record)
		{
			return record.CloseOrderId == CloseOrderId;
		}
	}

	private sealed class AmendDispatch
	{
		public AlpacaClient Client;
		public long PositionId;
		public bool SkipStopLoss;
		public double? StopLoss;
		public bool SkipTakeProfit;
		public double? TakeProfit;
		public CancellationToken CancelToken;

		internal async Task<ProtoOAExecutionEvent> AmendProtectionAsync(Action callback)
		{
			// In crypto mode the symbol is validated and then NotSupportedException is thrown, so
			// crypto positions are never amended here.
			if (Client.UseCrypto)
			{
				var entry = Client.GetPositionSymbol(PositionId);
				Client.ValidateCryptoSymbol(entry.Symbol.Ticker);
				throw new NotSupportedException(Resources.Messages.ok());
			}

			// A skip flag or a missing value gives null, and only supplied values are converted to
			// decimal.
			decimal? stopLoss = SkipStopLoss || !StopLoss.HasValue
				? null
				: Client.ToDecimal(StopLoss.Value, Resources.Messages.El());
			decimal? takeProfit = SkipTakeProfit || !TakeProfit.HasValue
				? null
				: Client.ToDecimal(TakeProfit.Value, Resources.Messages.EM());

			// The gate is held across the fetch, plan and submit steps and released in finally,
			// including on early return or exception.
			await Client.streamGate.WaitAsync(CancelToken).ConfigureAwait(false);
			try
			{
				Client.orderIndex.Load();
				var slices = new PositionSliceFactory { Dispatch = this };
				slices.Position = await Client.FetchOrderAsync(PositionId, CancelToken).ConfigureAwait(false);
				if (slices.Position == null)
					return Client.CreatePositionErrorEvent(PositionId, Resources.Messages.ju());

				var mode = Client.GetStateSnapshot();
				var side = slices.Position.IsShort ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;
				var exitSide = slices.Position.IsShort ? ProtoOATradeSide.Buy : ProtoOATradeSide.Sell;
				var orders = await Client.QueryDealsAsync(CancelToken, mode).ConfigureAwait(false);
				Client.CancelOrders(orders);
				var plan = Client.BuildExitPlan(slices.Position, orders);

				// With no leg skipped or supplied, the ambiguity checks and validation are
				// bypassed and the unchanged event is returned.
				var requested = SkipStopLoss || SkipTakeProfit || stopLoss.HasValue || takeProfit.HasValue;
				if (requested && plan.HasAmbiguousProtection)
					throw new InvalidOperationException(Resources.Messages.oq() + slices.Position.Symbol + Resources.Messages.oR());
				if (requested && plan.HasUnmanagedProtection)
					throw new InvalidOperationException(Resources.Messages.oq() + slices.Position.Symbol + Resources.Messages.@or());

				// A leg that is neither skipped nor supplied keeps its current level, e.g. stop
				// 1.2 supplied with take-profit untouched gives (1.2, plan.State.TakeProfit).
				var levels = new ProtectionLevels(
					SkipStopLoss ? null : stopLoss ?? plan.State.StopLoss,
					SkipTakeProfit ? null : takeProfit ?? plan.State.TakeProfit);
				if (requested)
					ValidateProtectionLevels(side, levels);

				// Orders are submitted only when the merged levels differ from the plan's current
				// state.
				if (requested && levels != plan.State)
				{
					var entryOrders = Client.BuildProtectionOrders(slices.Position.Symbol, orders, exitSide)
						.Where(DelegateCache.Instance.IsManagedWithRemainingAlternate)
						.ToArray();
					slices.Positions = entryOrders.Select(DelegateCache.Instance.ClearEntryOrder).ToArray();
					var entryOrderIds = entryOrders
						.Select(DelegateCache.Instance.GetEntryOrderIdOrZeroAlternate)
						.Distinct()
						.Order()
						.ToArray();
					// With no managed protection orders, a single zero entry id stands for the
					// whole position.
					if (entryOrderIds.Length == 0)
						entryOrderIds = new long[1];

					// One entry id gets the full position quantity. Several ids each go through
					// CreateSlice, and creation ticks are looked up only for positive ids,
					// otherwise 0.
					var remaining = entryOrderIds.Length != 1
						? entryOrderIds.Select(slices.CreateSlice).ToArray()
						: new[]
						{
							new Orders.RemainingEntry(
								entryOrderIds[0],
								slices.Position.Quantity,
								entryOrderIds[0] > 0L && Client.orderIndex.TryGetEntry(entryOrderIds[0], out var bracket) ? bracket.CreatedTicks : 0L)
						};

					return await Client.SubmitOrderAsync(slices.Position, PositionId, remaining, slices.Positions, stopLoss, takeProfit, SkipStopLoss, SkipTakeProfit, slices.Position.Quantity, callback, mode, CancelToken, true).ConfigureAwait(false);
				}

				// Returned and queued when nothing was requested or the levels already match.
				var unchanged = new ProtoOAExecutionEvent
				{
					ExecutionType = ProtoOAExecutionType.OrderReplaced,
					Position = Client.ToProtoOAPosition(slices.Position, plan.State)
				};
				Client.QueueExecutionLocked(unchanged);
				return unchanged;
			}
			finally
			{
				Client.streamGate.Release();
			}
		}
	}

	private sealed class PositionSliceFactory
	{
		public Orders.BrokerOrder[] Positions;
		public Orders.Position Position;
		public AmendDispatch Dispatch;

		internal Orders.RemainingEntry CreateSlice(long entryOrderId)
		{
			var matcher = new EntryOrderMatcher { OrderId = entryOrderId };
			// Takes the largest remaining quantity among orders for this entry id, then caps it at
			// the position quantity: remaining 3 and 5 with quantity 4 give a slice of 4.
			var remaining = Positions.Where(matcher.MatchesOrder).Max(DelegateCache.Instance.GetRemainingOfPositionB);
			var createdTicks = matcher.OrderId > 0L && Dispatch.Client.orderIndex.TryGetEntry(matcher.OrderId, out var bracket)
				? bracket.CreatedTicks
				: 0L;
			return new Orders.RemainingEntry(matcher.OrderId, Math.Min(remaining, Position.Quantity), createdTicks);
		}
	}

	private sealed class EntryOrderMatcher
	{
		public long OrderId;

		internal bool MatchesOrder(Orders.BrokerOrder order)
		{
			return order.EntryOrderId == OrderId;
		}
	}

	private sealed class CancelScope
	{
		public HashSet<long> OrderIds;
	}

	private sealed partial class ClosureScope
	{
		public Orders.ExitPlan EntryOrder;
		public CancelScope OrderIds;
	}
}
