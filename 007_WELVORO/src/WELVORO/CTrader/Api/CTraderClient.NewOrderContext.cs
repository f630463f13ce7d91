/*
 * Nested context classes hold the arguments for one trading request each, on behalf of the
 * enclosing client, and turn them into a cTrader Open API message. Each send method first awaits
 * the client's RunAsync with the stored token. It then builds and populates the request protobuf
 * and calls the caller's onSending callback just before the send. Finally it awaits SendAsync for
 * a ProtoOAExecutionEvent, which it returns. The new-order and amend paths log a warning with the
 * request details before sending and another with the execution result afterwards.
 */
using System.Net.Sockets;
using WELVORO.Core.LiveBroker;
using Google.Protobuf;
using Localization;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using OpenAPI.Net.Helpers;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    private sealed partial class NewOrderContext
    {
        /// <summary>
        /// Marked null! because a caller must assign it before SendPendingAsync runs; every step of
        /// that method dereferences it.
        /// </summary>
        public CTraderClient Owner = null!;
        public CancellationToken Token;
        public long SymbolId;
        public ProtoOAOrderType OrderType;
        public ProtoOATradeSide Side;
        public long Volume;
        public double? LimitPrice;
        public double? StopPrice;
        public string? Label;
        public string? Comment;
        public BrokerEntryProtection? Protection;

        internal async Task<ProtoOAExecutionEvent> SendPendingAsync(Action onSending)
        {
            // Only pending order types may pass through here; a Market type is rejected before any
            // network work starts.
            if (OrderType == ProtoOAOrderType.Market)
            {
                throw new ArgumentException(StringTable.CachedString924(), StringTable.StringEntry331());
            }

            await Owner.RunAsync(Token);

            // Digits are looked up only for StopLimit orders. For every other type, null reaches
            // BuildNewOrderRequest.
            int? digits = null;
            if (OrderType == ProtoOAOrderType.StopLimit)
            {
                var symbol = await Owner.GetSymbolDetailsAsync(SymbolId, Token).ConfigureAwait(false);
                // An unknown symbol is treated as bad data, and the thrown message includes the
                // SymbolId.
                if (symbol is null)
                {
                    throw new InvalidDataException(
                        $"{StringTable.CachedString925()}{SymbolId}{StringTable.StringEntry101()}");
                }

                digits = symbol.Digits;
            }

            // Each null optional value is replaced by the same fallback text so the structured log
            // always receives a string argument.
            Owner.logger?.LogWarning(StringTable.CachedString926(),
                Owner.configuration.AccountId, SymbolId, OrderType, Side, Volume,
                LimitPrice?.ToString() ?? StringTable.LoadString367(),
                StopPrice?.ToString() ?? StringTable.LoadString367(),
                Label ?? StringTable.LoadString367(),
                Comment ?? StringTable.LoadString367());

            var request = BuildNewOrderRequest(Owner.configuration.AccountId, SymbolId, OrderType, Side, Volume,
                LimitPrice, StopPrice, digits, Label, Comment, Protection);

            // Called after the request is fully built, so any exception from the symbol lookup or
            // request building means the callback never fires.
            onSending();

            var result = await Owner.SendAsync<ProtoOAExecutionEvent>(request, ProtoOAPayloadType.ProtoOaNewOrderReq,
                Token, 5, 1);

            // Trade data comes from the order when present, otherwise from the position. If both
            // are missing, the label and comment below log the fallback text.
            var tradeData = result.Order?.TradeData;
            if (tradeData is null)
            {
                tradeData = result.Position?.TradeData;
            }

            // A null, empty or whitespace error code is logged as the fallback text rather than as
            // a blank value.
            var errorCode = string.IsNullOrWhiteSpace(result.ErrorCode)
                ? StringTable.LoadString367()
                : result.ErrorCode;

            Owner.logger?.LogWarning(StringTable.CachedString927(),
                Owner.configuration.AccountId, result.ExecutionType, errorCode, result.Order?.OrderId,
                result.Position?.PositionId, tradeData?.Label ?? StringTable.LoadString367(),
                tradeData?.Comment ?? StringTable.LoadString367(),
                FormatPayload(result));

            return result;
        }
    }

    private sealed class ClosePositionContext
    {
        public CTraderClient Client;
        public CancellationToken CancelToken;
        public long PositionId;
        public long? Volume;

        internal async Task<ProtoOAExecutionEvent> ClosePositionAsync2(Action onSending)
        {
            await Client.RunAsync(CancelToken);

            ProtoOAClosePositionReq request = new()
            {
                CtidTraderAccountId = Client.configuration.AccountId, PositionId = PositionId,
            };
            // Volume is set only when it has a value above zero. For example, a Volume of 0 or
            // null sends the request without a volume field.
            if (Volume is { } volume && volume > 0)
            {
                request.Volume = volume;
            }

            onSending();

            return await Client.SendAsync<ProtoOAExecutionEvent>(request, ProtoOAPayloadType.ProtoOaClosePositionReq,
                CancelToken, 5, 1);
        }
    }

    private sealed class AmendPositionContext
    {
        public CTraderClient Client;
        public CancellationToken CancelToken;
        public long PositionId;
        public bool UseTrailingStop;
        public double? StopLoss;
        public bool ResetStops;
        public double? TakeProfit;

        internal async Task<ProtoOAExecutionEvent> AmendPositionAsync(Action onSending)
        {
            await Client.RunAsync(CancelToken);

            ProtoOAAmendPositionSLTPReq request = new() { CtidTraderAccountId = Client.configuration.AccountId, PositionId = PositionId };
            // The trailing flag is applied only together with a stop loss, so UseTrailingStop with
            // a null StopLoss has no effect on the request.
            if (StopLoss is { } stopLoss)
            {
                request.StopLoss = stopLoss;
                if (UseTrailingStop)
                {
                    request.TrailingStopLoss = true;
                }
            }
            else
            {
                // ResetStops matters only when the matching value is null, and then it explicitly
                // clears that field on the request. A supplied value always takes precedence.
                if (ResetStops)
                {
                    request.ClearStopLoss();
                }
            }

            if (TakeProfit is { } takeProfit)
            {
                request.TakeProfit = takeProfit;
            }
            else
            {
                if (ResetStops)
                {
                    request.ClearTakeProfit();
                }
            }

            Client.logger?.LogWarning(StringTable.CachedString928(),
                Client.configuration.AccountId, PositionId,
                StopLoss?.ToString() ?? StringTable.LoadString367(),
                TakeProfit?.ToString() ?? StringTable.LoadString367(),
                UseTrailingStop, ResetStops);

            onSending();

            var result = await Client.SendAsync<ProtoOAExecutionEvent>(request,
                ProtoOAPayloadType.ProtoOaAmendPositionSltpReq, CancelToken, 5, 1);

            Client.logger?.LogWarning(StringTable.CachedString929(),
                Client.configuration.AccountId, result.ExecutionType, result.Order?.OrderId,
                result.Position?.PositionId, FormatPayload(result));

            return result;
        }
    }

    private sealed partial class AmendOrderOperation
    {
        /// <summary>
        /// This class declares only fields here: the target order id, optional new limit and stop
        /// prices, the client, the token, and a predicate over ProtoOAOrder values.
        /// </summary>
        public long OrderId;
        public double? Price;
        public double? StopPrice;
        public CTraderClient Client;
        public CancellationToken CancelToken;
        public Func<ProtoOAOrder, bool> OrderFilter;
    }
}
