/*
 * Reads length-prefixed protobuf frames from a stream and turns absolute tick pairs into
 * delta-encoded tick data. It also rewrites stop-limit orders inside incoming messages.
 * ReadMessageAsync reads the 4-byte header and then the payload through ReadBytesAsync.
 * SendAndReceiveAsync looks up each order's symbol through GetSymbolAsync.
 */
using System.Buffers.Binary;
using System.IO;
using WELVORO.CTrader.Api;
using Google.Protobuf;
using Localization;
using OpenAPI.Net;

namespace App.Trading;

internal sealed partial class OpenApiClient : IAsyncDisposable
{
	/// <summary>
	/// Sends nothing. Execution events with an order, reconcile responses and order lists are
	/// cloned, and their stop-limit orders with both prices get slippage in points in place of a
	/// limit price. Any other input is returned as the same instance.
	/// </summary>
	public async Task<IMessage> SendAndReceiveAsync(IMessage input, CancellationToken cancellationToken)
	{
		IMessage result;
		IEnumerable<ProtoOAOrder> orders;
		if (input is ProtoOAExecutionEvent executionEvent) {
			if (executionEvent.Order == null) {
				return input;
			}
			ProtoOAExecutionEvent clone = executionEvent.Clone();
			result = clone;
			orders = [clone.Order];
		}
		else if (input is ProtoOAReconcileRes reconcileRes) {
			ProtoOAReconcileRes clone = reconcileRes.Clone();
			result = clone;
			orders = clone.Order;
		}
		else if (input is ProtoOAOrderListRes orderListRes) {
			ProtoOAOrderListRes clone = orderListRes.Clone();
			result = clone;
			orders = clone.Order;
		}
		else {
			return input;
		}
		// Orders that are not stop-limit, or lack either price, are left as they are.
		foreach (ProtoOAOrder order in orders) {
			if (order.OrderType != ProtoOAOrderType.StopLimit || !order.HasStopPrice || !order.HasLimitPrice) {
				continue;
			}
			if (order.TradeData == null) {
				throw new InvalidDataException(StringTable.LoadString601());
			}
			ProtoOASymbol symbol = await GetSymbolAsync(order.TradeData.SymbolId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false) ?? throw new InvalidDataException(StringTable.LoadString602());
			// The symbol's Digits sets the point scale that turns the stop-to-limit gap into
			// points.
			order.SlippageInPoints = (long)CTraderClient.ComputeSlippageInPoints(order.TradeData.TradeSide, order.StopPrice, order.LimitPrice, symbol.Digits, StringTable.LoadString603());
			// Clearing the limit price last means each rewritten order carries only its stop price
			// and slippage.
			order.ClearLimitPrice();
		}
		return result;
	}

	private static async Task<byte[]> ReadBytesAsync(Stream source, int length, CancellationToken cancellationToken)
	{
		byte[] buffer = new byte[length];
		// ReadAsync may return fewer bytes than asked, so this loops until the buffer is full;
		// zero bytes means the stream ended mid-frame.
		for (int offset = 0; offset < length;) {
			int read = await source.ReadAsync(buffer.AsMemory(offset, length - offset), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			if (read == 0) {
				throw new EndOfStreamException();
			}
			offset += read;
		}
		return buffer;
	}

	private async Task<ProtoMessage> ReadMessageAsync(Stream source, CancellationToken cancellationToken)
	{
		byte[] header = await ReadBytesAsync(source, 4, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		int length = BinaryPrimitives.ReadInt32BigEndian(header);
		// Zero, negative or oversized lengths are rejected before any payload buffer is allocated.
		if (length <= 0 || length > options.MaxFrameBytes) {
			throw new InvalidDataException($"{StringTable.LoadString604()}{length}{StringTable.StringEntry101()}");
		}
		byte[] payload = await ReadBytesAsync(source, length, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		return ProtoMessage.Parser.ParseFrom(payload);
	}

	/// <summary>
	/// Sorts newest first and emits the first tick as absolute values, then each later tick as its
	/// difference from the one before it. For example, (300,10),(100,7),(200,12) yields
	/// (300,10),(-100,2),(-100,-5).
	/// </summary>
	private static IEnumerable<ProtoOATickData> ToTickData(IEnumerable<(long, long)> absoluteTicks)
	{
		long? previousTimestamp = null;
		long? previousTick = null;
		foreach ((long, long) tick in absoluteTicks.OrderByDescending(t => t.Item1)) {
			if (!previousTimestamp.HasValue || !previousTick.HasValue) {
				previousTimestamp = tick.Item1;
				previousTick = tick.Item2;
				yield return new ProtoOATickData
				{
					Timestamp = tick.Item1,
					Tick = tick.Item2
				};
				continue;
			}
			yield return new ProtoOATickData
			{
				Timestamp = tick.Item1 - previousTimestamp.Value,
				Tick = tick.Item2 - previousTick.Value
			};
			previousTimestamp = tick.Item1;
			previousTick = tick.Item2;
		}
	}
}
