using Google.Protobuf;
using Microsoft.Extensions.Logging;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient :
    WELVORO.Core.LiveBroker.ILiveBrokerAccountPositions,
    WELVORO.Core.LiveBroker.ILiveBrokerAccountValuesSource,
    WELVORO.Core.LiveBroker.ILiveBrokerEquityHistorySource,
    IInteractiveBrokersClient,
    IDisposable,
    IInteractiveBrokersProtectedOrders,
    WELVORO.Core.LiveBroker.ILiveBrokerPositionProtectionCapabilities,
    WELVORO.Core.LiveBroker.ILiveBrokerPositionUnrealizedPnlSource,
    WELVORO.Core.LiveBroker.ILiveBrokerProtectionOrderSource,
    WELVORO.Core.LiveBroker.ILiveBrokerNativeProtectionExecutionSource,
    WELVORO.Core.LiveBroker.ILiveBrokerExecutionFeeSource,
    WELVORO.Core.LiveBroker.ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    WELVORO.Core.LiveBroker.ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    WELVORO.Core.LiveBroker.ILiveBrokerOwnedExitOrderProbe,
    WELVORO.Core.LiveBroker.ILiveBrokerProtectionResizePolicy,
    WELVORO.Core.LiveBroker.ILiveBrokerCapabilityGate
{
    /// <summary>
    /// This is used as a concurrent set of subscribed symbol ids. The byte value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<long, byte> spotSubscriptions = new();

    public async Task<string?> GetSymbolNameAsync(long symbolId, CancellationToken cancellationToken = default)
    {
        var symbol = ToLightSymbol(await GetSymbolDetailsAsync(symbolId, cancellationToken).ConfigureAwait(false));
        var description = symbol?.Description;
        // A blank or whitespace-only description counts as missing, so the symbol name is used
        // instead.
        if (!string.IsNullOrWhiteSpace(description))
        {
            return description;
        }

        return symbol?.SymbolName;
    }

    public async Task<ProtoOASymbol?> GetSymbolDetailsAsync(long symbolId, CancellationToken cancellationToken = default)
    {
        var status = await GetOperationalStatusAsync(cancellationToken).ConfigureAwait(false);
        // When the status is not ready this returns null, the same as for an unknown symbol, so
        // callers cannot tell the two apart.
        return status.Ready ? FindSymbol(status.Symbols, symbolId) : null;
    }
    public async Task<WELVORO.Core.LiveBroker.LiveBrokerQuantityContract?> GetQuantityContractAsync(long symbolId,
        CancellationToken cancellationToken = default)
    {
        var symbol = await GetSymbolDetailsAsync(symbolId, cancellationToken).ConfigureAwait(false);
        return symbol is null
            ? null
            : new WELVORO.Core.LiveBroker.LiveBrokerQuantityContract(
                symbol.SymbolId,
                symbol.StepVolume,
                symbol.MinVolume);
    }

    public async Task<WELVORO.Core.LiveBroker.LiveBrokerPriceContract?> GetPriceContractAsync(long symbolId,
        CancellationToken cancellationToken = default)
    {
        var symbol = await GetSymbolDetailsAsync(symbolId, cancellationToken).ConfigureAwait(false);
        var spot = symbol is null
            ? null
            : GetSymbolPriceFormat(symbol.SymbolId);
        // Both the symbol and its price format are needed. If either is missing there is no
        // contract rather than a partial one.
        return symbol is null || spot is null
            ? null
            : new WELVORO.Core.LiveBroker.LiveBrokerPriceContract(
                symbol.SymbolId,
                GetPriceDigits(spot.PriceFormat),
                spot.RelativeDenominator);
    }

    public async Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default)
    {
        var status = await GetOperationalStatusAsync(cancellationToken).ConfigureAwait(false);
        // When the status is not ready this returns an empty list instead of throwing, which looks
        // the same as a range with no orders.
        if (!status.Ready)
        {
            return [];
        }

        var request = new ProtoOAOrderListReq
        {
            CtidTraderAccountId = GetTraderAccountId(),
            FromTimestamp = fromTimestamp,
            ToTimestamp = toTimestamp,
            Count = limit
        };

        var response = await SendProtoRequestAsync<ProtoOAOrderListRes>(request, cancellationToken).ConfigureAwait(false);
        // A null or empty response list is turned into a fresh empty list, so callers never get
        // null.
        return response.Order switch
        {
            { Count: > 0 } list => list,
            _ => []
        };
    }

    public async Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default)
    {
        var status = await GetOperationalStatusAsync(cancellationToken).ConfigureAwait(false);
        if (!status.Ready)
        {
            return [];
        }

        var request = new ProtoOADealListReq
        {
            CtidTraderAccountId = GetTraderAccountId(),
            FromTimestamp = fromTimestamp,
            ToTimestamp = toTimestamp,
            MaxRows = limit
        };

        var response = await SendProtoRequestAsync<ProtoOADealListRes>(request, cancellationToken).ConfigureAwait(false);
        // A null or empty deal list is turned into an empty list, the same as in order history.
        return response.Deal switch
        {
            { Count: > 0 } list => list,
            _ => []
        };
    }

    public async Task SubscribeSpotsAsync(IEnumerable<long> symbolIds, bool includeTimestamp = true, CancellationToken cancellationToken = default)
    {
        var status = await GetOperationalStatusAsync(cancellationToken).ConfigureAwait(false);
        // Unlike the history queries, subscribing throws when not ready, because a silent no-op
        // would leave callers waiting for prices that never arrive.
        if (!status.Ready)
        {
            throw new InvalidOperationException("Interactive Brokers spot subscription requires an authenticated, market-open account; see diagnostics.");
        }

        // Duplicates are dropped before the request is built, so [5, 5, 7] is sent as [5, 7] and
        // recorded once each.
        List<long> ids = [.. symbolIds.Distinct()];
        var request = new ProtoOASubscribeSpotsReq
        {
            CtidTraderAccountId = GetTraderAccountId()
        };
        request.SymbolId.AddRange(ids);

        var response = await SendProtoRequestAsync<ProtoOASubscribeSpotsRes>(
            request,
            cancellationToken).ConfigureAwait(false);

        // The account check runs before any id is recorded, so a mismatched acknowledgement or a
        // failed request leaves the local subscription set unchanged.
        if (response.CtidTraderAccountId != request.CtidTraderAccountId)
        {
            throw new InvalidOperationException($"Interactive Brokers spot subscription acknowledgement was for a different account (request={request.CtidTraderAccountId}, response={response.CtidTraderAccountId}).");
        }

        foreach (var symbolId in ids)
        {
            spotSubscriptions[symbolId] = 0;
        }
    }

    /// <summary>
    /// This only updates local state and sends nothing to the gateway. Ids of zero or below are
    /// ignored, and removing an id that was never subscribed does nothing.
    /// </summary>
    public Task UnsubscribeSpotsAsync(IEnumerable<long> symbolIds, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        foreach (var symbolId in symbolIds.Where(id => id > 0).Distinct())
        {
            _ = spotSubscriptions.TryRemove(symbolId, out _);
        }

        // Polling stops only once the last tracked subscription is gone. Removing some ids while
        // others remain keeps polling running.
        if (spotSubscriptions.IsEmpty)
        {
            StopPolling();
        }

        return Task.CompletedTask;
    }

    public async Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default)
    {
        var account = await GetTraderAccountStateAsync(cancellationToken).ConfigureAwait(false);
        // Reconcile needs an Available account with a trader present. Any other status throws, and
        // the status appears in the message.
        if (account.Status != InteractiveBrokersTraderAccountStatus.Available || account.Trader is null)
        {
            throw new InvalidOperationException($"Interactive Brokers account reconcile requires an authenticated trader account; status={account.Status}.");
        }

        var trader = account.Trader;
        var request = new ProtoOAReconcileReq
        {
            CtidTraderAccountId = trader.CtidTraderAccountId
        };
        var reconcile = await SendProtoRequestAsync<ProtoOAReconcileRes>(request, cancellationToken).ConfigureAwait(false);
        return reconcile;
    }

    public async Task<ProtoOATrader> GetTraderAsync(CancellationToken cancellationToken = default)
    {
        var account = await GetTraderAccountStateAsync(cancellationToken).ConfigureAwait(false);
        return account.Status == InteractiveBrokersTraderAccountStatus.Available && account.Trader is { } trader
            ? trader
            : throw new InvalidOperationException($"Interactive Brokers trader diagnostics status is {account.Status}.");
    }

    public async Task<string?> GetAccountCurrencyAsync(CancellationToken cancellationToken = default)
    {
        var status = await GetOperationalStatusAsync(cancellationToken).ConfigureAwait(false);
        if (!status.Ready)
        {
            return null;
        }

        // The status can be ready while the trader account is not Available. In that case this
        // throws rather than returning null.
        var trader = await GetTraderAsync(cancellationToken).ConfigureAwait(false);

        // The asset fetch works only as a precondition. Its bytes are not used afterwards, but a
        // null result throws instead of returning a currency.
        var assetBytes = await GetAssetAsync(trader.DepositAssetId, cancellationToken).ConfigureAwait(false);
        if (assetBytes is null)
        {
            throw new InvalidOperationException($"Interactive Brokers trader diagnostics included deposit asset id {trader.DepositAssetId}, but the authenticated connection did not fetch that asset by its documented ids field.");
        }

        // The trader is serialised with the protobuf JSON formatter, which uses camelCase field
        // names, so the keys looked up below have to be in that form.
        using var json = JsonDocument.Parse(JsonFormatter.Default.Format(trader));
        return GetOptionalString(json.RootElement, "depositCurrency", "currency");
    }

    private static decimal? GetOptionalDecimal(JsonElement element, params string[] keys)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Keys are tried in the order given and the first one that yields a value wins.
        // Object-valued properties are read through the two Resources.Messages keys, and other
        // properties by their own key.
        foreach (var key in keys)
        {
            if (!element.TryGetProperty(key, out var property))
            {
                continue;
            }

            if (property.ValueKind == JsonValueKind.Object)
            {
                var nested = ReadRequiredDecimal(property, Resources.Messages.dU(), Resources.Messages.du());
                if (nested.HasValue)
                {
                    return nested;
                }

                continue;
            }

            var value = ReadRequiredDecimal(element, key);
            if (value.HasValue)
            {
                return value;
            }
        }

        return null;
    }

    private static string? GetOptionalString(JsonElement element, params string[] keys)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var key in keys)
        {
            if (!element.TryGetProperty(key, out var property) || property.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // A property only counts if it is an object that yields an amount through
            // ReadRequiredDecimal. Its text is read only after that, so an object with text but no
            // amount is skipped.
            var amount = ReadRequiredDecimal(property, Resources.Messages.dU(), Resources.Messages.du());
            if (!amount.HasValue)
            {
                continue;
            }

            var text = ReadOptionalString(property, Resources.Messages.DD());
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
        }

        return null;
    }

    private Task<ProtoOAExecutionEvent> DispatchMarketOrder(long symbolId, ProtoOATradeSide side, long volume, string? label,
        string? comment, string clientOrderId, CancellationToken cancellationToken,
        bool? enableExtendedHours = null) =>
        WELVORO.Core.LiveBroker.BrokerSubmissionGuard.RunPreDispatchNotSentAsync(
            it => SubmitOrderCoreAsync(side, volume, symbolId, clientOrderId, label, comment, it, true, cancellationToken, enableExtendedHours));

    public async Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(long symbolId, ProtoOATradeSide side, long volume, string? label = null, string? comment = null,
        double? stopLoss = null, double? takeProfit = null, bool? enableExtendedHours = null, CancellationToken cancellationToken = default) =>
            await IsTradingAvailableAsync().ConfigureAwait(false)
                ? await DispatchMarketOrder(symbolId, side, volume, label, comment, NewClientOrderId(),
                    cancellationToken, enableExtendedHours).ConfigureAwait(false)
                : throw new InvalidOperationException(GetTradingUnavailableReason());

    public async Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(long symbolId, ProtoOAOrderType orderType,
        ProtoOATradeSide side, long volume, double? limitPrice = null, double? stopPrice = null,
        string? label = null, string? comment = null, bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default)
    {
        // Availability is checked before a client order id is created, so a rejected call uses no
        // id.
        if (!await IsTradingAvailableAsync().ConfigureAwait(false))
        {
            throw new InvalidOperationException(GetTradingUnavailableReason());
        }

        return await DispatchPendingOrder(symbolId, orderType, side, volume, limitPrice, stopPrice, label, comment,
            NewClientOrderId(), cancellationToken, enableExtendedHours).ConfigureAwait(false);
    }

    private Task<ProtoOAExecutionEvent> DispatchPendingOrder(long symbolId, ProtoOAOrderType orderType, ProtoOATradeSide side,
        long volume, double? limitPrice, double? stopPrice, string? label, string? comment, string clientOrderId,
        CancellationToken cancellationToken, bool? enableExtendedHours = null) =>
        WELVORO.Core.LiveBroker.BrokerSubmissionGuard.RunPreDispatchNotSentAsync(
            it => SubmitOrderCoreAsync(orderType, side, volume, symbolId, clientOrderId, limitPrice, stopPrice, label, comment, it, false,
                cancellationToken, enableExtendedHours));

    /// <summary>
    /// A null volume is passed through unchanged, and no expected side is given.
    /// </summary>
    public Task<ProtoOAExecutionEvent> ClosePositionAsync(long positionId, long? volume = null,
        CancellationToken cancellationToken = default) =>
        DispatchClosePosition(positionId, volume, null, cancellationToken);

    public Task<ProtoOAExecutionEvent> ClosePositionVolumeAsync(long positionId, long volume, ProtoOATradeSide expectedSide,
        CancellationToken cancellationToken = default) =>
        DispatchClosePosition(positionId, volume, expectedSide, cancellationToken);

    /// <summary>
    /// Unlike placing an order, closing does not call IsTradingAvailableAsync first.
    /// </summary>
    private Task<ProtoOAExecutionEvent> DispatchClosePosition(long positionId, long? volume, ProtoOATradeSide? expectedSide,
        CancellationToken cancellationToken) =>
        WELVORO.Core.LiveBroker.BrokerSubmissionGuard.RunPreDispatchNotSentAsync(
            it => ClosePositionCoreAsync(positionId, volume, expectedSide, it, cancellationToken),
            true);

    private static long ToRelativePriceUnits(decimal price, int scale)
    {
        if (price < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(price), price, "Protobuf decimal scale requires a non-negative value.");
        }
        // Scale is accepted from 0 through 9 inclusive, and a negative price is rejected before
        // any conversion.
        if (scale < 0 || scale > 9)
        {
            throw new ArgumentOutOfRangeException(nameof(scale), scale, "Protobuf decimal scale must be between 0 and 9.");
        }

        return WELVORO.Engine.Native.NativeEngine.ToProviderRelativePrice(price, scale);
    }
}
