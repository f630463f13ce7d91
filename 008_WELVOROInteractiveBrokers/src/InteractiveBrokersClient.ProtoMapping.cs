/*
 * Turns broker position, bar and order data into ProtoOA protobuf messages and maps status, side
 * and order-type codes in both directions. SelectContract picks the one position snapshot that
 * fits a contract request. BuildTrendbar validates decimal OHLC values, converts them to integer
 * provider units and encodes them as offsets from the low. BuildOrder and BuildTradeData assemble
 * order messages. The code mappers delegate the actual string recognition to NativeEngine and
 * translate its native enums into ProtoOA enums. All members are static and keep no state of their
 * own beyond the lazily created selector delegates in DelegateCache.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Buffers.Binary;
using System.Net.Security;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Applies three matcher predicates in turn (security type, asset class, display ticker), then
    /// keeps one snapshot per key from GetConidValue, and requires exactly one survivor. For
    /// example, two snapshots with the same key collapse to the first one and are returned; two
    /// with different keys throw an ambiguity error instead of choosing one.
    /// </summary>
    private static InteractiveBrokersClient.PositionSnapshot SelectContract(System.Collections.Generic.IReadOnlyList<InteractiveBrokersClient.PositionSnapshot> candidates, InteractiveBrokersClient.ContractRequest request)
    {
        InteractiveBrokersClient.ContractSpecMatcher matcher = new InteractiveBrokersClient.ContractSpecMatcher();
        System.Runtime.CompilerServices.DefaultInterpolatedStringHandler notFoundMessage = default;
        System.Runtime.CompilerServices.DefaultInterpolatedStringHandler ambiguousMessage = default;
        InteractiveBrokersClient.PositionSnapshot[] matches;
        // Spec and Ticker must be set before the query runs, because the Where predicates are
        // instance methods on this matcher and only execute when ToArray enumerates.
        matcher.Spec = request;
        matcher.Ticker = NormalizeSymbolKey(matcher.Spec.BaseSymbol);
        // The key selector delegate is created on first use and stored in DelegateCache, so later
        // calls reuse it; DistinctBy keeps the first snapshot it meets for each key.
        matches = System.Linq.Enumerable.ToArray<InteractiveBrokersClient.PositionSnapshot>(System.Linq.Enumerable.DistinctBy<InteractiveBrokersClient.PositionSnapshot, System.Int64>(System.Linq.Enumerable.Where<InteractiveBrokersClient.PositionSnapshot>(System.Linq.Enumerable.Where<InteractiveBrokersClient.PositionSnapshot>(System.Linq.Enumerable.Where<InteractiveBrokersClient.PositionSnapshot>((System.Collections.Generic.IEnumerable<InteractiveBrokersClient.PositionSnapshot>)candidates, new System.Func<InteractiveBrokersClient.PositionSnapshot, bool>(matcher.HasSameSecType)), new System.Func<InteractiveBrokersClient.PositionSnapshot, bool>(matcher.HasSameAssetClass)), new System.Func<InteractiveBrokersClient.PositionSnapshot, bool>(matcher.HasSameDisplayTicker)), InteractiveBrokersClient.DelegateCache.PositionEntryIdAlt ?? (InteractiveBrokersClient.DelegateCache.PositionEntryIdAlt = new System.Func<InteractiveBrokersClient.PositionSnapshot, long>(InteractiveBrokersClient.DelegateCache.Instance.GetConidValue))));
        // An empty result is reported with the raw symbol, security type and asset class from the
        // request, so the caller can see which criteria matched nothing.
        if (matches.Length == 0)
        {
            notFoundMessage = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(78, 3);
            notFoundMessage.AppendLiteral(Resources.Messages.En());
            notFoundMessage.AppendFormatted(matcher.Spec.RawSymbol);
            notFoundMessage.AppendLiteral(Resources.Messages.EO());
            notFoundMessage.AppendFormatted(matcher.Spec.SecType);
            notFoundMessage.AppendLiteral(Resources.Messages.dJ());
            notFoundMessage.AppendFormatted<WELVORO.Core.Models.AssetClass>(matcher.Spec.AssetClass);
            notFoundMessage.AppendLiteral(Resources.Messages.Eo());
            throw new InteractiveBrokersApiException(notFoundMessage.ToStringAndClear(), default(System.Nullable<System.Net.HttpStatusCode>), null);
        }
        if (matches.Length > 1)
        {
            ambiguousMessage = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(97, 3);
            ambiguousMessage.AppendLiteral(Resources.Messages.En());
            ambiguousMessage.AppendFormatted(matcher.Spec.RawSymbol);
            ambiguousMessage.AppendLiteral(Resources.Messages.EP());
            ambiguousMessage.AppendFormatted(matcher.Spec.SecType);
            ambiguousMessage.AppendLiteral(Resources.Messages.dJ());
            ambiguousMessage.AppendLiteral(Resources.Messages.Ep());
            // Keys are taken with GetConidKey and sorted ascending before joining, so the message
            // lists the competing contracts in the same order whatever order the candidates
            // arrived in.
            ambiguousMessage.AppendFormatted(System.String.Join<System.Int64>(Resources.Messages.EQ(), (System.Collections.Generic.IEnumerable<System.Int64>)System.Linq.Enumerable.Order<System.Int64>(System.Linq.Enumerable.Select<InteractiveBrokersClient.PositionSnapshot, System.Int64>((System.Collections.Generic.IEnumerable<InteractiveBrokersClient.PositionSnapshot>)matches, InteractiveBrokersClient.DelegateCache.PositionEntryIdOther ?? (InteractiveBrokersClient.DelegateCache.PositionEntryIdOther = new System.Func<InteractiveBrokersClient.PositionSnapshot, long>(InteractiveBrokersClient.DelegateCache.Instance.GetConidKey))))));
            ambiguousMessage.AppendLiteral(Resources.Messages.Eq());
            throw new InteractiveBrokersApiException(ambiguousMessage.ToStringAndClear() + Resources.Messages.ER(), default(System.Nullable<System.Net.HttpStatusCode>), null);
        }
        return matches[0];
    }

    /// <summary>
    /// Trendbar prices are stored as an absolute low plus unsigned deltas to open, high and close.
    /// For example, with low 100 units and open, high and close at 105, 110 and 102 units, the
    /// deltas are 5, 10 and 2.
    /// </summary>
    private static ProtoOATrendbar BuildTrendbar(InteractiveBrokersClient.PositionSnapshot symbol, System.Int64 timestampMs, System.Decimal open, System.Decimal high, System.Decimal low, System.Decimal close, System.Int64 volume)
    {
        System.Int64 lowUnits;
        System.Int64 openUnits;
        System.Int64 highUnits;
        System.Int64 closeUnits;
        // Validation must come first. It guarantees low is not above open, high or close, which
        // keeps the unsigned deltas below from going negative.
        ValidateBarPrices(timestampMs, open, high, low, close, volume);
        lowUnits = ToProviderUnits(low, symbol.Digits, Resources.Messages.Er());
        openUnits = ToProviderUnits(open, symbol.Digits, Resources.Messages.ES());
        highUnits = ToProviderUnits(high, symbol.Digits, Resources.Messages.Es());
        closeUnits = ToProviderUnits(close, symbol.Digits, Resources.Messages.ET());
        // The timestamp is truncated to whole minutes, so 120059999 ms becomes minute 2000. The
        // checked casts throw OverflowException if a minute count exceeds uint or a delta would be
        // negative, rather than wrapping.
        return new ProtoOATrendbar() { UtcTimestampInMinutes = checked((uint)(timestampMs / 60000L)), Low = lowUnits, DeltaOpen = checked((ulong)(openUnits - lowUnits)), DeltaHigh = checked((ulong)(highUnits - lowUnits)), DeltaClose = checked((ulong)(closeUnits - lowUnits)), Volume = volume };
    }

    /// <summary>
    /// Rejects bars that cannot be real prices. Timestamp and all four prices must be strictly
    /// positive, and volume may be zero but not negative. Each failure throws InvalidDataException.
    /// </summary>
    internal static void ValidateBarPrices(System.Int64 timestampMs, System.Decimal open, System.Decimal high, System.Decimal low, System.Decimal close, System.Int64 volume)
    {
        System.Runtime.CompilerServices.DefaultInterpolatedStringHandler rangeMessage;
        System.Runtime.CompilerServices.DefaultInterpolatedStringHandler volumeMessage;
        if (timestampMs <= 0L)
        {
            throw new System.IO.InvalidDataException(Resources.Messages.Et());
        }
        if (open <= 0m)
        {
            throw new System.IO.InvalidDataException(Resources.Messages.EU());
        }
        if (high <= 0m)
        {
            throw new System.IO.InvalidDataException(Resources.Messages.EU());
        }
        if (low <= 0m)
        {
            throw new System.IO.InvalidDataException(Resources.Messages.EU());
        }
        if (close <= 0m)
        {
            throw new System.IO.InvalidDataException(Resources.Messages.EU());
        }
        // High must be at least the larger of open and close, and low at most the smaller. For
        // example, open 10, close 12 and high 11 fails because 11 < 12.
        if (high < System.Math.Max(open, close) || low > System.Math.Min(open, close) || high < low)
        {
            rangeMessage = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(84, 4);
            rangeMessage.AppendLiteral(Resources.Messages.Eu());
            rangeMessage.AppendFormatted<decimal>(open);
            rangeMessage.AppendLiteral(Resources.Messages.EV());
            rangeMessage.AppendFormatted<decimal>(high);
            rangeMessage.AppendLiteral(Resources.Messages.Ev());
            rangeMessage.AppendFormatted<decimal>(low);
            rangeMessage.AppendLiteral(Resources.Messages.EW());
            rangeMessage.AppendFormatted<decimal>(close);
            rangeMessage.AppendLiteral(Resources.Messages.aE());
            throw new System.IO.InvalidDataException(rangeMessage.ToStringAndClear());
        }
        if (volume < 0L)
        {
            volumeMessage = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(73, 1);
            volumeMessage.AppendLiteral(Resources.Messages.Ew());
            volumeMessage.AppendFormatted<long>(volume);
            volumeMessage.AppendLiteral(Resources.Messages.aE());
            throw new System.IO.InvalidDataException(volumeMessage.ToStringAndClear());
        }
    }

    /// <summary>
    /// Converts a decimal price to integer units for the given digit count, then converts back with
    /// NativeEngine.ConvertProviderPrice. The price is rejected unless the round trip gives back
    /// exactly the same value, so excess precision is never silently rounded away.
    /// </summary>
    private static System.Int64 ToProviderUnits(System.Decimal price, System.Int32 digits, System.String fieldName)
    {
        System.Int64 units = 0L;
        System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = default;
        units = ToProviderRelativePrice(price, digits);
        // Decimal equality compares values, not scale, so a price written as 1.50 and one returned
        // as 1.5 count as equal here.
        if (NativeEngine.ConvertProviderPrice(units, digits) != price)
        {
            message = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(71, 3);
            message.AppendLiteral(Resources.Messages.EX());
            message.AppendFormatted(fieldName);
            message.AppendLiteral(Resources.Messages.Ex());
            // The price is formatted with an explicit format string so the error message shows the
            // value that failed the round trip.
            message.AppendFormatted<decimal>(price, Resources.Messages.@do());
            message.AppendLiteral(Resources.Messages.EY());
            message.AppendFormatted<int>(digits);
            message.AppendLiteral(Resources.Messages.Ey());
            throw new System.IO.InvalidDataException(message.ToStringAndClear());
        }
        return units;
    }

    /// <summary>
    /// PositionId falls back to 0 when the request has none. Trade data is built from the symbol's
    /// Conid, so an order with non-positive volume fails here with the same InvalidDataException as
    /// BuildTradeData.
    /// </summary>
    private static ProtoOAOrder BuildOrder(System.Int64 orderId, InteractiveBrokersClient.PositionSnapshot symbol, InteractiveBrokersClient.CachedOrderRequest request, ProtoOAOrderStatus status, System.Int64 updatedTimestamp, System.Nullable<System.Double> executionPrice, System.Nullable<System.Double> limitPrice, System.Nullable<System.Double> stopPrice)
    {
        ProtoOAOrder order = new ProtoOAOrder() { OrderId = orderId, PositionId = request.PositionId.GetValueOrDefault(), OrderType = request.OrderType, OrderStatus = status, ClosingOrder = request.IsClosingOrder, TradeData = BuildTradeData(symbol.Conid, request.Side, request.Volume, request.Label, request.Comment), UtcLastUpdateTimestamp = updatedTimestamp };
        // Execution, limit and stop prices are assigned only when supplied; otherwise those fields
        // keep their protobuf defaults.
        if (executionPrice.HasValue)
        {
            order.ExecutionPrice = executionPrice.Value;
        }
        if (limitPrice.HasValue)
        {
            order.LimitPrice = limitPrice.Value;
        }
        if (stopPrice.HasValue)
        {
            order.StopPrice = stopPrice.Value;
        }
        return order;
    }

    /// <summary>
    /// Volume must be strictly positive. Null label or comment become empty strings, because
    /// Google.Protobuf string property setters do not accept null.
    /// </summary>
    private static ProtoOATradeData BuildTradeData(System.Int64 symbolId, ProtoOATradeSide side, System.Int64 volume, System.String label, System.String comment)
    {
        System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = default;
        if (volume <= 0L)
        {
            message = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(61, 1);
            message.AppendLiteral(Resources.Messages.EZ());
            message.AppendFormatted<long>(volume);
            message.AppendLiteral(Resources.Messages.aE());
            throw new System.IO.InvalidDataException(message.ToStringAndClear());
        }
        return new ProtoOATradeData() { SymbolId = symbolId, TradeSide = side, Volume = volume, Label = label ?? System.String.Empty, Comment = comment ?? System.String.Empty };
    }

    /// <summary>
    /// Blank or whitespace-only status text is rejected before it reaches the native mapper.
    /// Otherwise the native result is mapped one-to-one onto five ProtoOA statuses.
    /// </summary>
    private static ProtoOAOrderStatus MapOrderStatus(System.String status)
    {
        ProtoOAOrderStatus result = default;
        if (System.String.IsNullOrWhiteSpace(status))
        {
            throw new System.IO.InvalidDataException(Resources.Messages.Ez());
        }
        switch (NativeEngine.MapInteractiveBrokersOrderStatus(status))
        {
            case NativeProviderOrderStatus.Filled:
                result = ProtoOAOrderStatus.OrderStatusFilled;
                break;
            case NativeProviderOrderStatus.Expired:
                result = ProtoOAOrderStatus.OrderStatusExpired;
                break;
            case NativeProviderOrderStatus.Cancelled:
                result = ProtoOAOrderStatus.OrderStatusCancelled;
                break;
            case NativeProviderOrderStatus.Rejected:
                result = ProtoOAOrderStatus.OrderStatusRejected;
                break;
            case NativeProviderOrderStatus.Accepted:
                result = ProtoOAOrderStatus.OrderStatusAccepted;
                break;
            // Any native status outside the five handled cases throws, and the raw status text is
            // included in the message.
            default:
                throw new System.IO.InvalidDataException(Resources.Messages.EA() + status + Resources.Messages.cm());
        }
        return result;
    }

    /// <summary>
    /// Trims and upper-cases the input with the invariant culture before comparing. Each side
    /// accepts two resource spellings, and any other text throws InvalidDataException.
    /// </summary>
    private static ProtoOATradeSide ParseTradeSide(System.String side)
    {
        ProtoOATradeSide result = default;
        System.String normalized = side == null ? null : side.Trim().ToUpperInvariant();

        if (normalized == Resources.Messages.eA() || normalized == Resources.Messages.ea())
        {
            result = ProtoOATradeSide.Buy;
        }
        else if (normalized == Resources.Messages.dH() || normalized == Resources.Messages.dh())
        {
            result = ProtoOATradeSide.Sell;
        }
        else
        {
            // A null side is shown in the error message by a placeholder resource string, since
            // there is no text to quote.
            throw new System.IO.InvalidDataException(Resources.Messages.eB() + (side ?? Resources.Messages.eb()) + Resources.Messages.cm());
        }
        return result;
    }

    /// <summary>
    /// Emits the resource strings eA and dH, which are among the spellings ParseTradeSide compares
    /// against. Enum values other than Buy and Sell throw ArgumentOutOfRangeException.
    /// </summary>
    private static System.String TradeSideToCode(ProtoOATradeSide side)
    {
        System.String code = default;
        switch (side)
        {
            case ProtoOATradeSide.Buy:
                code = Resources.Messages.eA();
                break;
            case ProtoOATradeSide.Sell:
                code = Resources.Messages.dH();
                break;
            default:
                throw new System.ArgumentOutOfRangeException(Resources.Messages.dG(), (System.Object)side, Resources.Messages.eC());
        }
        return code;
    }

    /// <summary>
    /// Flips Buy and Sell. Unlike TradeSideToCode, an unrecognised value does not throw: it returns
    /// Sell.
    /// </summary>
    private static ProtoOATradeSide OppositeTradeSide(ProtoOATradeSide side)
    {
        switch (side)
        {
            case ProtoOATradeSide.Buy:
                return ProtoOATradeSide.Sell;
            case ProtoOATradeSide.Sell:
                return ProtoOATradeSide.Buy;
            default:
                return ProtoOATradeSide.Sell;
        }
    }

    /// <summary>
    /// The out value is set to Market before mapping and stays Market on failure, so callers must
    /// check the return value rather than the out value.
    /// </summary>
    private static System.Boolean TryParseOrderType(System.String code, out ProtoOAOrderType orderType)
    {
        orderType = ProtoOAOrderType.Market;
        if (!NativeEngine.TryMapInteractiveBrokersOrderType(code, out NativeProviderOrderType nativeType))
        {
            return false;
        }
        // Only the four native order types that have ProtoOA counterparts succeed; any other
        // native type makes the method return false.
        switch (nativeType)
        {
            case NativeProviderOrderType.Market:
                orderType = ProtoOAOrderType.Market;
                return true;
            case NativeProviderOrderType.Stop:
                orderType = ProtoOAOrderType.Stop;
                return true;
            case NativeProviderOrderType.Limit:
                orderType = ProtoOAOrderType.Limit;
                return true;
            case NativeProviderOrderType.StopLimit:
                orderType = ProtoOAOrderType.StopLimit;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Strict form of TryParseOrderType: an unmapped code throws NotSupportedException naming the
    /// code.
    /// </summary>
    private static ProtoOAOrderType ParseOrderType(System.String code)
    {
        ProtoOAOrderType orderType;
        if (!TryParseOrderType(code, out orderType))
        {
            throw new System.NotSupportedException(Resources.Messages.ec() + code + Resources.Messages.eD());
        }
        return orderType;
    }

    /// <summary>
    /// Uses the order-type code when the native mapper recognises it. Otherwise the type is
    /// inferred from which prices in the JSON order are positive: both give StopLimit, limit alone
    /// gives Limit, stop alone gives Stop, and neither gives Market.
    /// </summary>
    private static ProtoOAOrderType ResolveOrderType(System.String code, System.Text.Json.JsonElement order)
    {
        ProtoOAOrderType parsed;
        System.Nullable<decimal> limitPrice;
        System.Nullable<decimal> stopPrice;
        if (TryParseOrderType(code, out parsed))
        {
            return parsed;
        }
        // Each price is looked up under several candidate property names through
        // ReadOptionalDecimal.
        limitPrice = ReadOptionalDecimal(order, new string[] { Resources.Messages.Dl(), Resources.Messages.DM(), Resources.Messages.Dm(), Resources.Messages.DN() });
        stopPrice = ReadOptionalDecimal(order, new string[] { Resources.Messages.Dn(), Resources.Messages.DO(), Resources.Messages.Do() });
        // A missing, zero or negative limit price counts as no limit. For example, limit 0 with
        // stop 5 resolves to Stop.
        if (!limitPrice.HasValue || limitPrice.GetValueOrDefault() <= 0m)
        {
            return stopPrice.HasValue && stopPrice.GetValueOrDefault() > 0m
                ? ProtoOAOrderType.Stop
                : ProtoOAOrderType.Market;
        }
        return stopPrice.HasValue && stopPrice.GetValueOrDefault() > 0m
            ? ProtoOAOrderType.StopLimit
            : ProtoOAOrderType.Limit;
    }

    /// <summary>
    /// Only the presence of the limit and stop prices is passed to the native code lookup, never
    /// their values, so the same order type can map to different codes depending on which prices
    /// the order carries.
    /// </summary>
    private static System.String OrderTypeToCode(ProtoOAOrderType orderType, System.Nullable<System.Double> limitPrice, System.Nullable<System.Double> stopPrice)
    {
        System.String code = default;
        System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = default;
        switch (orderType)
        {
            case ProtoOAOrderType.Market:
                code = NativeEngine.GetInteractiveBrokersOrderTypeCode(NativeProviderOrderType.Market, limitPrice.HasValue, stopPrice.HasValue);
                break;
            case ProtoOAOrderType.Limit:
                code = NativeEngine.GetInteractiveBrokersOrderTypeCode(NativeProviderOrderType.Limit, limitPrice.HasValue, stopPrice.HasValue);
                break;
            case ProtoOAOrderType.Stop:
                code = NativeEngine.GetInteractiveBrokersOrderTypeCode(NativeProviderOrderType.Stop, limitPrice.HasValue, stopPrice.HasValue);
                break;
            case ProtoOAOrderType.StopLimit:
                code = NativeEngine.GetInteractiveBrokersOrderTypeCode(NativeProviderOrderType.StopLimit, limitPrice.HasValue, stopPrice.HasValue);
                break;
            // Order types outside the four handled values throw NotSupportedException, using the
            // same message resources as ParseOrderType.
            default:
                message = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(51, 1);
                message.AppendLiteral(Resources.Messages.ec());
                message.AppendFormatted<ProtoOAOrderType>(orderType);
                message.AppendLiteral(Resources.Messages.eD());
                throw new System.NotSupportedException(message.ToStringAndClear());
        }
        return code;
    }
}
