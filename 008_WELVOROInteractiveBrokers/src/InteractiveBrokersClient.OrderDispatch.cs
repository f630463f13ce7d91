/*
 * Keeps a concurrent set of spot-subscribed symbol ids, reads optional numbers and strings out of
 * JSON account data, and routes market, pending and position-close orders through
 * BrokerSubmissionGuard.RunAsync. Unsubscribing removes ids from the set and stops polling once
 * the set is empty. The two JSON helpers try keys in order and return the first usable result.
 * Market and pending dispatch both call SubmitOrderCoreAsync and differ in the boolean flag they
 * pass. Prices are range-checked before conversion by the native engine.
 */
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
    /// Used as a concurrent set of symbol ids; the byte value carries no meaning.
    /// </summary>
    private readonly ConcurrentDictionary<long, byte> spotSubscriptions = new();

    public Task UnsubscribeSpotsAsync(IEnumerable<long> symbolIds, CancellationToken cancellationToken = default)
    {
        // Checked before any work, so a disposed client throws even when the id list is empty.
        ThrowIfDisposed();
        // Ids of zero or below are skipped and repeats are removed once each; ids that were never
        // subscribed are ignored by TryRemove.
        foreach (var symbolId in symbolIds.Where(id => id > 0).Distinct())
        {
            _ = spotSubscriptions.TryRemove(symbolId, out _);
        }

        // Checked after every call, so polling stops even if nothing was removed but the set was
        // already empty.
        if (spotSubscriptions.IsEmpty)
        {
            StopPolling();
        }

        // All the work is synchronous, so a finished task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// The currency of the account summary, as GetAccountValuesAsync reads it.
    /// </summary>
    public async Task<string?> GetAccountCurrencyAsync(CancellationToken cancellationToken = default) =>
        (await GetAccountValuesAsync(cancellationToken).ConfigureAwait(false)).Currency;

    /// <summary>
    /// Keys are tried in order. For ("a","b"), a missing "a" falls through to "b", and the first
    /// key that yields a value wins.
    /// </summary>
    private static decimal? GetOptionalDecimal(JsonElement element, params string[] keys)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var key in keys)
        {
            if (!element.TryGetProperty(key, out var property))
            {
                continue;
            }

            // An object-valued property is read through two fixed member names; if that gives no
            // value, the next key is tried instead of reading the property directly.
            if (property.ValueKind == JsonValueKind.Object)
            {
                var nested = ReadRequiredDecimal(property, Resources.Messages.dU(), Resources.Messages.du());
                if (nested.HasValue)
                {
                    return nested;
                }

                continue;
            }

            // A non-object property is read from the parent element by its key.
            var value = ReadRequiredDecimal(element, key);
            if (value.HasValue)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Only object-valued properties count. Each must yield an amount and a non-blank text to be
    /// returned; otherwise the next key is tried.
    /// </summary>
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

    /// <summary>
    /// Passes true as the SubmitOrderCoreAsync flag, while pending orders pass false. Both calls go
    /// through the guard, which supplies the it argument.
    /// </summary>
    private Task<ProtoOAExecutionEvent> DispatchMarketOrder(long symbolId, ProtoOATradeSide side, long volume, string? label,
        string? comment, string clientOrderId, CancellationToken cancellationToken,
        bool? enableExtendedHours = null) =>
        WELVORO.Core.LiveBroker.BrokerSubmissionGuard.RunAsync(
            it => SubmitOrderCoreAsync(side, volume, symbolId, clientOrderId, label, comment, it, true, cancellationToken, enableExtendedHours));

    private Task<ProtoOAExecutionEvent> DispatchPendingOrder(long symbolId, ProtoOAOrderType orderType, ProtoOATradeSide side,
        long volume, double? limitPrice, double? stopPrice, string? label, string? comment, string clientOrderId,
        CancellationToken cancellationToken, bool? enableExtendedHours = null) =>
        WELVORO.Core.LiveBroker.BrokerSubmissionGuard.RunAsync(
            it => SubmitOrderCoreAsync(orderType, side, volume, symbolId, clientOrderId, limitPrice, stopPrice, label, comment, it, false,
                cancellationToken, enableExtendedHours));

    /// <summary>
    /// Passes no expected side, and a null volume is forwarded as it is.
    /// </summary>
    public Task<ProtoOAExecutionEvent> ClosePositionAsync(long positionId, long? volume = null,
        CancellationToken cancellationToken = default) =>
        DispatchClosePosition(positionId, volume, null, cancellationToken);

    public Task<ProtoOAExecutionEvent> ClosePositionVolumeAsync(long positionId, long volume, ProtoOATradeSide expectedSide,
        CancellationToken cancellationToken = default) =>
        DispatchClosePosition(positionId, volume, expectedSide, cancellationToken);

    /// <summary>
    /// The context object captures the client, position, volume, side and token, and its CloseAsync
    /// is the delegate the guard runs.
    /// </summary>
    private Task<ProtoOAExecutionEvent> DispatchClosePosition(long positionId, long? volume, ProtoOATradeSide? expectedSide,
        CancellationToken cancellationToken) =>
        WELVORO.Core.LiveBroker.BrokerSubmissionGuard.RunAsync(
            new PositionCloseContext { Client = this, PositionId = volume, CancelToken = cancellationToken, TargetPositionId = positionId, Side = expectedSide }.CloseAsync,
            true);

    /// <summary>
    /// Rejects a negative price and any scale outside 0 to 9 before calling the native conversion.
    /// For example, price -1 or scale 10 throws ArgumentOutOfRangeException.
    /// </summary>
    private static long ToRelativePriceUnits(decimal price, int scale)
    {
        if (price < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(price), price, "Protobuf decimal scale requires a non-negative value.");
        }
        if (scale < 0 || scale > 9)
        {
            throw new ArgumentOutOfRangeException(nameof(scale), scale, "Protobuf decimal scale must be between 0 and 9.");
        }

        return WELVORO.Engine.Native.NativeEngine.ToProviderRelativePrice(price, scale);
    }
}
