/*
 * Helpers for the Interactive Brokers client turn broker JSON and text into client values, check
 * that prices and PnL convert exactly to provider integers, and pass events to subscribers. Order,
 * spot and error events go through the same loop over a snapshot of the handler list. Each handler
 * is wrapped so that one exception is logged and the rest still run. Execution events are also
 * filtered under stateLock: repeated deal ids are turned into order acceptances, and repeated
 * terminal statuses without a deal are not raised again.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Converts a broker timestamp to Unix milliseconds, or null if no known form matches.
    /// </summary>
    private static long? ParseTimestampMillis(string? value)
    {
        var text = value?.Trim();
        if (string.IsNullOrWhiteSpace(text))
            return null;

        string[] formats;
        // Length picks the parser: 12 and 14 characters use fixed layouts, 13 digits are epoch
        // milliseconds, and 10 digits are epoch seconds, so "1234567890" gives 1234567890000.
        switch (text.Length)
        {
            case 12:
                formats = [IbkrSupport.TwelveCharacterTime];
                break;
            case 14:
                formats = [IbkrSupport.FourteenCharacterTime];
                break;
            default:
                if (text.Length == 13 && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epoch))
                    return epoch;
                if (text.Length == 10 && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
                    return checked(seconds * 1000);
                // Any other length tries a general invariant parse, with times read as UTC.
                if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
                    return parsed.ToUnixTimeMilliseconds();
                formats = [];
                break;
        }

        if (formats.Length != 0 && DateTimeOffset.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var exact))
            return exact.ToUnixTimeMilliseconds();
        // A 12 or 14 character string that fails its own layout, or one no earlier step accepts,
        // gets a last try against the two compact layouts.
        if (DateTimeOffset.TryParseExact(text, [IbkrSupport.CompactOrderTime, IbkrSupport.CompactTime], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var compact))
            return compact.ToUnixTimeMilliseconds();
        return null;
    }

    /// <summary>
    /// Without a client id field, a positive order id yields "WELVORO" plus the id; zero or
    /// negative ids give null.
    /// </summary>
    private static string? ReadClientOrderId(long orderId, JsonElement order) => ReadOptionalString(order, ["cOid", "ibkrCOid", "c_oid"]) ?? (orderId > 0 ? $"WELVORO{orderId}" : null);

    /// <summary>
    /// The result is "WELVORO" plus the first 16 hex digits of a new GUID in upper case, 23
    /// characters in all.
    /// </summary>
    private static string CreateClientOrderId(string label) => "WELVORO" + Guid.NewGuid().ToString("N")[..16].ToUpperInvariant();

    /// <summary>
    /// Null when the order id is not in orderCache.
    /// </summary>
    private string? GetOrderComment(long orderId) => orderCache.TryGetValue(orderId, out var order) ? order.Comment : null;

    /// <summary>
    /// The first of these account fields that is present wins. A row with none of them is rejected
    /// rather than treated as foreign, and the match ignores case and outer spaces.
    /// </summary>
    private bool IsOwnAccount(JsonElement element)
    {
        var value = ReadOptionalString(element, [IbkrSupport.Account, "ibkrAccount", "accountCode", IbkrSupport.Acct, "Account"]);
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidDataException("IBKR row is missing ibkrAccount or accountCode.");
        return string.Equals(value.Trim(), configuration.AccountCode, StringComparison.OrdinalIgnoreCase);
    }

    private static long ComputeProviderPnl(ProtoOATradeSide tradeSide, decimal entry, decimal current, long volume, PositionSnapshot snapshot)
    {
        // Zero or negative volume gives zero PnL without any conversion.
        if (volume <= 0) return 0;
        var quantity = FromProviderPrice(volume, snapshot);
        // Rounding is away from zero, so a raw 12.345 becomes 12.35 and -12.345 becomes -12.35.
        var pnl = decimal.Round(NativeEngine.CalculateDirectionalPnl(entry, current, quantity, decimal.One, tradeSide == ProtoOATradeSide.Buy), 2, MidpointRounding.AwayFromZero);
        var converted = NativeEngine.ToProviderRelativePrice(pnl, 2);
        // The PnL is rounded to 2 places first, so the round trip must give back the same value.
        if (NativeEngine.ConvertProviderPrice(converted, 2) != pnl)
            throw new InvalidDataException($"Provider PnL {pnl.ToString(IbkrSupport.PriceFormat)} cannot be represented exactly at 2 decimal places.");
        return converted;
    }

    /// <summary>
    /// Fails when converting the price to a provider integer and back does not give the same
    /// decimal, so digits past providerDigits are never silently dropped.
    /// </summary>
    private static long ToValidatedProviderPrice(decimal price, int providerDigits, string label)
    {
        var converted = NativeEngine.ToProviderRelativePrice(price, providerDigits);
        if (NativeEngine.ConvertProviderPrice(converted, providerDigits) != price)
            throw new InvalidDataException($"{label} {price.ToString(IbkrSupport.PriceFormat)} cannot be represented exactly at {providerDigits} decimal places.");
        return converted;
    }

    /// <summary>
    /// With no description, the error code is used as the description too.
    /// </summary>
    private void ReportOrderError(string errorCode, string? description = null)
        => RaiseOrderErrorEvent(new ProtoOAOrderErrorEvent { ErrorCode = errorCode, Description = description ?? errorCode });

    private void RaiseSpotEvent(ProtoOASpotEvent spotEvent)
    {
        // The handler list is copied first, so handlers added or removed during dispatch do not
        // affect this round.
        var handlers = SpotReceived?.GetInvocationList() ?? [];
        for (var index = 0; index < handlers.Length; index++)
        {
            var handler = (EventHandler<ProtoOASpotEvent>)handlers[index];
            try { handler(this, spotEvent); }
            catch (Exception ex) { logger?.LogError(ex, "Unhandled IBKR spot event handler exception for symbol {SymbolId}.", spotEvent.SymbolId); }
        }
    }

    /// <summary>
    /// Dispatch runs while stateLock is held, so handlers run inside the lock.
    /// </summary>
    private ProtoOAExecutionEvent ProcessExecution(ProtoOAExecutionEvent executionEvent)
    {
        lock (stateLock)
        {
            var status = executionEvent.Order?.OrderStatus;
            var terminal = status is ProtoOAOrderStatus.OrderStatusFilled or ProtoOAOrderStatus.OrderStatusRejected or ProtoOAOrderStatus.OrderStatusExpired or ProtoOAOrderStatus.OrderStatusCancelled;
            // TryAdd fails for a deal id already recorded. That repeat is rebuilt from its order
            // as an acceptance, and if the order is not terminal it is returned without reaching
            // any handler.
            if (executionEvent.Deal?.DealId > 0 && !deferredOrders.TryAdd(executionEvent.Deal.DealId, 0))
            {
                executionEvent = BuildExecutionEvent(executionEvent.Order ?? throw new InvalidDataException("IBKR execution event carries no order."), ProtoOAExecutionType.OrderAccepted);
                if (executionEvent.ExecutionType == ProtoOAExecutionType.OrderFilled)
                    executionEvent.ExecutionType = ProtoOAExecutionType.OrderAccepted;
                if (!terminal)
                    return executionEvent;
            }

            if (executionEvent.Deal?.DealId > 0)
            {
                // deferredOrders is limited to about 4096 deal ids. Once it grows past that, the
                // oldest queued ids are removed first.
                dealQueue.Enqueue(executionEvent.Deal.DealId);
                while (deferredOrders.Count > 4096 && dealQueue.TryDequeue(out var oldest))
                    deferredOrders.TryRemove(oldest, out _);
            }

            if (terminal && executionEvent.Order is { } order)
            {
                // A terminal event with no deal whose status matches the one last stored for the
                // order is a repeat, so handlers are skipped.
                if (executionEvent.Deal is null && orderStatuses.TryGetValue(order.OrderId, out var previousStatus) && previousStatus == order.OrderStatus)
                    return executionEvent;
                orderStatuses[order.OrderId] = order.OrderStatus;
            }

            // The event handed to handlers, and returned, may be the rebuilt acceptance rather
            // than the one passed in.
            var handlers = ExecutionReceived?.GetInvocationList() ?? [];
            for (var index = 0; index < handlers.Length; index++)
            {
                var handler = (EventHandler<ProtoOAExecutionEvent>)handlers[index];
                try { handler(this, executionEvent); }
                catch (Exception ex) { logger?.LogError(ex, "Unhandled IBKR execution event handler exception."); }
            }

            return executionEvent;
        }
    }

    private void RaiseOrderErrorEvent(ProtoOAOrderErrorEvent orderError)
    {
        var handlers = OrderErrorReceived?.GetInvocationList() ?? [];
        for (var index = 0; index < handlers.Length; index++)
        {
            var handler = (EventHandler<ProtoOAOrderErrorEvent>)handlers[index];
            try { handler(this, orderError); }
            catch (Exception ex) { logger?.LogError(ex, "Unhandled IBKR order-error event handler exception for {ErrorCode}.", orderError.ErrorCode); }
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(ProtectionsEnabled, this);

    /// <summary>
    /// Copies the items into an array. Anything that is not a JSON array gives an empty sequence.
    /// </summary>
    private static IEnumerable<JsonElement> EnumerateArrayElements(JsonElement element) => element.ValueKind == JsonValueKind.Array ? element.EnumerateArray().ToArray() : [];

    /// <summary>
    /// Returns the first named property that holds an array. If none does and the element is itself
    /// an array, its items are returned; otherwise the list is empty.
    /// </summary>
    private static IReadOnlyList<JsonElement> GetArrayElements(JsonElement element, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.Array)
                return value.EnumerateArray().ToArray();
        }

        return element.ValueKind == JsonValueKind.Array ? element.EnumerateArray().ToArray() : [];
    }

    /// <summary>
    /// A property only counts as found when it is a JSON array. Names are tried in order, and value
    /// is default when false is returned.
    /// </summary>
    private static bool TryGetFirstProperty(JsonElement element, out JsonElement value, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out value) && value.ValueKind == JsonValueKind.Array)
                return true;
        }

        value = default;
        return false;
    }
}
