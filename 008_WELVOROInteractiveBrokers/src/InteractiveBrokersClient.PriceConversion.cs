/*
 * Converts decimal prices and volumes to and from the provider's scaled integers, and checks order
 * inputs before they are submitted. Each conversion into integer form is converted back through
 * NativeEngine, and the call throws if the result differs, so no precision is silently lost.
 * Price-magnifier JSON becomes an ascending list of increment rules that must start at zero and
 * agree with the contract's minimum increment. Further checks gate fractional volumes by order
 * type and enforce which prices each order type carries, and two helpers fold a SHA-256 digest
 * into a non-negative long.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data;
using WELVORO.Engine.Native;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IInteractiveBrokersClient,
    IDisposable,
    IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerPositionUnrealizedPnlSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Rejects null and zero. It converts the absolute value using snapshot.VolumeDigits, then
    /// requires a positive integer that converts back to exactly the same magnitude.
    /// </summary>
    private static long ToProviderRelativePriceOrThrow(
        decimal? value,
        PositionSnapshot snapshot,
        string label,
        bool validateVolume = true)
    {
        if (value is null || value.Value == decimal.Zero)
            throw new InvalidDataException($"{label} is required.");

        // The sign is dropped here, so -0.5 and 0.5 produce the same provider integer.
        decimal magnitude = Math.Abs(value.Value);
        long providerValue = NativeEngine.ToProviderRelativePrice(magnitude, snapshot.VolumeDigits);

        if (providerValue <= 0L ||
            NativeEngine.ConvertProviderPrice(providerValue, snapshot.VolumeDigits) != magnitude)
        {
            throw new InvalidDataException(
                $"{label} {magnitude} does not convert to a positive provider-native integer with {snapshot.VolumeDigits} decimal digits.");
        }

        // With validateVolume false, the converted integer is returned without passing through
        // ValidateVolume.
        return validateVolume ? ValidateVolume(providerValue, snapshot) : providerValue;
    }

    /// <summary>
    /// Goes in the opposite direction. ValidateVolume runs on the integer first, so an integer that
    /// fails that check throws before any decimal is produced.
    /// </summary>
    private static decimal FromProviderPrice(long providerValue, PositionSnapshot snapshot) =>
        NativeEngine.ConvertProviderPrice(ValidateVolume(providerValue, snapshot), snapshot.VolumeDigits);

    /// <summary>
    /// Unlike ToProviderRelativePriceOrThrow, this rejects negative values instead of taking their
    /// magnitude, and the caller supplies the digit count. It applies the same round-trip equality
    /// check.
    /// </summary>
    private static long ToRelativePriceChecked(decimal value, int digits, string label)
    {
        if (value <= decimal.Zero)
        {
            throw new InvalidDataException($"{label}={value} is not positive.");
        }

        long providerValue = NativeEngine.ToProviderRelativePrice(value, digits);
        if (providerValue <= 0L || NativeEngine.ConvertProviderPrice(providerValue, digits) != value)
        {
            throw new InvalidDataException(
                $"{label} {value} does not convert to a positive provider-native integer with {digits} decimal digits.");
        }

        return providerValue;
    }

    /// <summary>
    /// Requires a positive PriceIncrement and at least one increment rule. It then checks the
    /// stop-loss and the take-profit separately through the per-price overload.
    /// </summary>
    private static void ValidatePriceIncrement(PositionSnapshot snapshot, double? stopLoss, double? takeProfit)
    {
        RmHolder holder = new() { Value = snapshot };
        decimal? increment = holder.Value.PriceIncrement;

        if (!increment.HasValue || increment.Value <= decimal.Zero ||
            holder.Value.PriceIncrementRules.Count == 0)
        {
            throw new InvalidDataException(
                $"{holder.Value.DisplayTicker} relative increment is required before submitting a stop.");
        }

        ValidatePriceIncrement(stopLoss, "stop-loss", holder.Value);
        ValidatePriceIncrement(takeProfit, "take-profit", holder.Value);
    }

    private static void ValidateOrderType(long volume, PositionSnapshot snapshot, string orderType)
    {
        // Crypto volumes skip the fractional order-type check entirely.
        if (snapshot.AssetClass == AssetClass.Crypto)
        {
            return;
        }

        long lot = PowerOfTen(snapshot.VolumeDigits);
        // A volume that is an exact multiple of lot counts as whole and passes. For example, if
        // lot is 100, a volume of 250 leaves 50 and is fractional, so its order type must appear
        // in FractionalOrderTypes.
        if (snapshot.VolumeDigits == 0 || volume % lot == 0L)
        {
            return;
        }

        NativeProviderOrderType nativeType = NativeEngine.MapInteractiveBrokersOrderType(orderType);
        if (!snapshot.FractionalOrderTypes.Contains(nativeType))
        {
            throw new NotSupportedException(
                $"{snapshot.DisplayTicker} fractional order type {nativeType} is not accepted by the route-scoped catalogue.");
        }
    }

    private static IReadOnlySet<NativeProviderOrderType> ParseFractionalOrderTypes(JsonElement element)
    {
        HashSet<NativeProviderOrderType> orderTypes = new();
        // Order-type names that NativeEngine cannot map are skipped. The HashSet collapses names
        // that map to the same native type.
        foreach (string name in ReadStringList(element, "orderTypes"))
        {
            if (NativeEngine.TryMapInteractiveBrokersOrderType(name, out NativeProviderOrderType nativeType))
            {
                orderTypes.Add(nativeType);
            }
        }

        return orderTypes;
    }

    private static IReadOnlyList<BrokerPriceIncrementRule> ParsePriceIncrementRules(
        JsonElement magnifier,
        decimal minimumIncrement,
        int volumeDigits,
        long conid)
    {
        // Throws unless magnifier is an object with a non-empty "increments" array.
        if (magnifier.ValueKind != JsonValueKind.Object ||
            !magnifier.TryGetProperty("increments", out JsonElement increments) ||
            increments.ValueKind != JsonValueKind.Array ||
            increments.GetArrayLength() == 0)
        {
            throw new InteractiveBrokersApiException(
                $"Contract {conid} did not include a supported price-magnifier object.");
        }

        List<BrokerPriceIncrementRule> rules = new(increments.GetArrayLength());
        decimal? previousEdge = null;
        foreach (JsonElement range in increments.EnumerateArray())
        {
            decimal? lowerEdge = ReadRequiredDecimal(range, "lowEdge");
            decimal? increment = ReadRequiredDecimal(range, "increment");
            // Each range needs a non-negative lower edge and a positive increment. Lower edges
            // must rise strictly, so edges 0, 1, 1 fail on the third range. An increment may not
            // have more significant decimal places than volumeDigits.
            if (lowerEdge is null || lowerEdge.Value < decimal.Zero || increment is null || increment.Value <= decimal.Zero ||
                (previousEdge.HasValue && lowerEdge.Value <= previousEdge.Value) ||
                GetDecimalPlaces(increment.Value) > volumeDigits)
            {
                throw new InteractiveBrokersApiException(
                    $"Contract {conid} returned an invalid price-magnifier range.");
            }

            rules.Add(new BrokerPriceIncrementRule(lowerEdge.Value, increment.Value));
            previousEdge = lowerEdge.Value;
        }

        // A first edge of zero ensures every non-negative price falls in some range. The smallest
        // increment must equal minimumIncrement: increments 0.01 and 0.05 pass with a minimum of
        // 0.01, but fail with a minimum of 0.005. Decimal equality ignores trailing zeros.
        if (rules[0].LowerEdge != decimal.Zero ||
            rules.Min(rule => rule.Increment) != minimumIncrement)
        {
            throw new InteractiveBrokersApiException(
                $"Contract {conid} default minimum increment {minimumIncrement} does not match its native magnifier ranges.");
        }

        return rules;
    }

    /// <summary>
    /// Market orders carry neither price. Limit orders need only a limit price, stop orders need
    /// only a stop price, and stop-limit orders need both. Any other type throws
    /// NotSupportedException.
    /// </summary>
    private static void ValidateOrderPrices(ProtoOAOrderType orderType, double? limitPrice, double? stopPrice)
    {
        switch (orderType)
        {
            case ProtoOAOrderType.Market:
                if (limitPrice is not null || stopPrice is not null)
                {
                    throw new ArgumentException("Market-family orders cannot carry LIMIT price. Use MKT or MKT PRT.");
                }

                break;
            case ProtoOAOrderType.Limit:
                if (!IsPositiveFinite(limitPrice))
                {
                    throw new ArgumentException("IBKR LMT orders require finite positive LIMIT price.", nameof(limitPrice));
                }

                if (stopPrice is not null)
                {
                    throw new ArgumentException("IBKR LMT orders cannot carry STOP price.", nameof(stopPrice));
                }

                break;
            case ProtoOAOrderType.Stop:
                if (!IsPositiveFinite(stopPrice))
                {
                    throw new ArgumentException("IBKR STP orders require finite positive STOP price.", nameof(stopPrice));
                }

                if (limitPrice is not null)
                {
                    throw new ArgumentException("IBKR STP orders cannot carry LIMIT price.", nameof(limitPrice));
                }

                break;
            case ProtoOAOrderType.StopLimit:
                if (!IsPositiveFinite(limitPrice))
                {
                    throw new ArgumentException("IBKR STP LMT orders require finite positive LIMIT price.", nameof(limitPrice));
                }

                if (!IsPositiveFinite(stopPrice))
                {
                    throw new ArgumentException("IBKR STP LMT orders require finite positive STOP price.", nameof(stopPrice));
                }

                break;
            default:
                throw new NotSupportedException($"Interactive Brokers does not support {orderType}.");
        }
    }

    /// <summary>
    /// A thin pass-through that, unlike the checked variants, performs no sign or round-trip
    /// validation.
    /// </summary>
    private static long ToProviderRelativePrice(decimal value, int digits) =>
        NativeEngine.ToProviderRelativePrice(value, digits);

    private static int GetDecimalPlaces(decimal value)
    {
        // Reads the decimal's stored scale, which sits in bits 16 to 23 of the flags element. The
        // loop then strips trailing zeros: for 1.2500 the scale is 4, rounding to 3 and then 2
        // places leaves the value unchanged, but rounding to 1 place gives 1.3, so the result is
        // 2.
        int places = (decimal.GetBits(value)[3] >> 16) & 0xff;
        while (places > 0 && value == decimal.Round(value, places - 1))
        {
            places--;
        }

        return places;
    }

    private static long GetUpperSymbolHash(string text)
    {
        // Takes the first eight bytes of the SHA-256 digest of the upper-cased UTF-8 text, so
        // "abc" and "ABC" hash alike.
        long hash = BitConverter.ToInt64(
            SHA256.HashData(Encoding.UTF8.GetBytes(text.ToUpperInvariant())),
            0);
        // Math.Abs(long.MinValue) would overflow, so that single value is mapped to long.MaxValue
        // and every result is non-negative.
        return hash == long.MinValue ? long.MaxValue : Math.Abs(hash);
    }

    /// <summary>
    /// A case-sensitive counterpart to GetUpperSymbolHash with the same folding to a non-negative
    /// long.
    /// </summary>
    private static long GetStringHash(string text)
    {
        long hash = BitConverter.ToInt64(
            SHA256.HashData(Encoding.UTF8.GetBytes(text)),
            0);
        return hash == long.MinValue ? long.MaxValue : Math.Abs(hash);
    }

    private static long? ParseOptionalInt64(JsonElement element)
    {
        // Returns the first long found under lowerEdge, lowEdge or lower. Only when none is
        // present does it read a string from increment, minTick or tickSize and pass it to
        // ParseTimestampMillis.
        long? value = ReadOptionalLong(element, "lowerEdge", "lowEdge", "lower");
        return value ?? ParseTimestampMillis(ReadOptionalString(element, "increment", "minTick", "tickSize"));
    }
}
