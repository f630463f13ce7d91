/*
 * Describes an instrument's order-size rules and converts quantities between lots, native units
 * and whole-number transport units. EnsureValid checks the fields and returns the same instance,
 * so a contract can be validated and used in one expression. Lot-based conversions pass through
 * the native quantity.
 */
using WELVORO.Core.Models;

namespace WELVORO.Core.LiveBroker;

public sealed record LiveBrokerQuantityContract
{
    public required OrderQuantityUnit QuantityUnit { get; init; }
    public required decimal UnitsPerLot { get; init; }
    public required decimal ContractMultiplier { get; init; }
    public required decimal MinimumQuantity { get; init; }
    public required decimal QuantityStep { get; init; }
    public required decimal MaximumQuantity { get; init; }
    public required long TransportUnitsPerNativeQuantity { get; init; }

    public LiveBrokerQuantityContract EnsureValid(string instrumentIdentity)
    {
        if (!Enum.IsDefined(QuantityUnit))
            throw new InvalidDataException(instrumentIdentity + " has an undefined quantity unit.");
        if (UnitsPerLot <= 0m)
            throw new InvalidDataException(instrumentIdentity + " has invalid units per lot.");
        if (ContractMultiplier <= 0m)
            throw new InvalidDataException(instrumentIdentity + " has invalid contract multiplier.");
        // Equal minimum and maximum are allowed, which gives a single legal size.
        if (MinimumQuantity <= 0m || QuantityStep <= 0m || MaximumQuantity < MinimumQuantity)
            throw new InvalidDataException(instrumentIdentity + " has invalid quantity bounds: minimum " + MinimumQuantity.ToString("R") + ", step " + QuantityStep.ToString("R") + ", maximum " + MaximumQuantity.ToString("R") + ".");
        // The whole range must be made of whole steps. With minimum 0.01, step 0.01 and maximum
        // 100, the remainder of 99.99 by 0.01 is 0, so it passes. A maximum of 100.005 would fail.
        if ((MaximumQuantity - MinimumQuantity) % QuantityStep != 0m)
            throw new InvalidDataException(instrumentIdentity + " quantity range does not align to its quantity step: minimum " + MinimumQuantity.ToString("R") + ", step " + QuantityStep.ToString("R") + ", maximum " + MaximumQuantity.ToString("R") + ".");
        if (TransportUnitsPerNativeQuantity <= 0L)
            throw new InvalidDataException(instrumentIdentity + " transport quantity scale is invalid.");

        // The results are discarded. These calls only make validation throw if a bound cannot
        // become a whole transport count. For example, a step of 0.001 at scale 100 gives 0.1.
        ConvertNativeToTransport(MinimumQuantity, instrumentIdentity);
        ConvertNativeToTransport(QuantityStep, instrumentIdentity);
        ConvertNativeToTransport(MaximumQuantity, instrumentIdentity);
        return this;
    }

    /// <summary>
    /// Only the Lots unit scales by UnitsPerLot, for example 2 lots at 100000 units per lot gives
    /// 200000. For any other unit, lots and native quantities are the same number.
    /// </summary>
    public decimal ConvertLotsToNative(decimal lots)
        => QuantityUnit == OrderQuantityUnit.Lots ? lots * UnitsPerLot : lots;

    public decimal ConvertNativeToLots(decimal nativeQuantity)
        => QuantityUnit == OrderQuantityUnit.Lots ? nativeQuantity / UnitsPerLot : nativeQuantity;

    public long ConvertNativeToTransport(decimal nativeQuantity, string instrumentIdentity)
    {
        if (nativeQuantity < 0m)
            throw new ArgumentOutOfRangeException(nameof(nativeQuantity), "Native quantity cannot be negative.");
        if (nativeQuantity == 0m)
            return 0L;
        decimal transport;
        try
        {
            // Decimal multiplication throws OverflowException past the decimal range. That
            // exception is rewrapped with the instrument named.
            transport = nativeQuantity * TransportUnitsPerNativeQuantity;
        }
        catch (OverflowException exception)
        {
            throw new InvalidOperationException("Native quantity " + nativeQuantity.ToString("R") + " cannot be converted to a transport quantity for " + instrumentIdentity + " because the conversion overflows.", exception);
        }
        // Rejects fractional results, results above long.MaxValue, and a positive input whose
        // product rounds to zero, so the cast below cannot truncate or overflow.
        if (transport != decimal.Truncate(transport) || transport <= 0m || transport > long.MaxValue)
            throw new InvalidOperationException("Native quantity " + nativeQuantity.ToString("R") + " cannot be converted to a transport quantity for " + instrumentIdentity + " at a scale of " + TransportUnitsPerNativeQuantity + " transport units per native unit.");
        return (long)transport;
    }

    public long ConvertLotsToTransport(decimal lots, string instrumentIdentity)
        => ConvertNativeToTransport(ConvertLotsToNative(lots), instrumentIdentity);

    public decimal ConvertTransportToNative(long transportVolume)
    {
        if (transportVolume < 0L)
            throw new ArgumentOutOfRangeException(nameof(transportVolume), "Transport quantity cannot be negative.");
        // The result may be fractional and is not rounded. At scale 100, a transport volume of 250
        // gives 2.5.
        return (decimal)transportVolume / TransportUnitsPerNativeQuantity;
    }

    public decimal ConvertTransportToLots(long transportVolume)
        => ConvertNativeToLots(ConvertTransportToNative(transportVolume));
}

/// <summary>
/// Pairs the deals that were decoded with the entries that could not be read.
/// </summary>
public sealed record LiveBrokerReadableDealHistory<TDeal>(
    IReadOnlyList<TDeal> Deals,
    IReadOnlyList<LiveBrokerUnreadableDeal> Unreadable);
