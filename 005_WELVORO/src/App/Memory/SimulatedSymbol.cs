/*
 * Holds one simulated symbol's fixed constants and turns them into integer, wire-ready values.
 * Prices are scaled by Digits with midpoint rounding away from zero. ToProtoSymbol builds a
 * ProtoOASymbol whose lot size and volume limits come from QuantityContract, and it throws
 * InvalidDataException when the lot size can't be expressed exactly.
 */
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using System;
using System.IO;

namespace App.Memory;

/// <summary>
/// Immutable description of one simulated symbol and its synthetic constants.
/// </summary>
internal sealed record SimulatedSymbol(
    long SymbolId,
    string SymbolName,
    string InstrumentId,
    string ProfitCurrency,
    bool IsCurrencyConversionOnly,
    int Digits,
    int PipPosition,
    LiveBrokerQuantityContract QuantityContract,
    LiveBrokerPriceContract PriceContract,
    decimal BasePrice,
    decimal Spread,
    decimal VolatilityFactor,
    decimal DriftPerDay,
    double PrimaryPhase,
    double SecondaryPhase,
    SimulationInstrumentClass InstrumentClass
)
{
    /// <summary>
    /// For example, a PipPosition of 4 gives 0.0001.
    /// </summary>
    public decimal PipSize => (decimal)Math.Pow(10, -PipPosition);

    /// <summary>
    /// Converts a decimal price to an integer scaled by 10^Digits.
    /// Uses AwayFromZero rounding.
    /// </summary>
    public long ToScaledInteger(decimal price)
    {
        var factor = (decimal)Math.Pow(10, Digits);
        // For example, with Digits 5, a price of 1.234565 scales to 123456.5 and rounds to 123457.
        return (long)decimal.Round(price * factor, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Converts this contract to an OpenAPI ProtoOASymbol (for Protobuf serialization).
    /// </summary>
    public ProtoOASymbol ToProtoSymbol()
    {
        // This shared message is used for both lot-size failures and passed to every volume
        // conversion.
        var unsupportedCapabilityExplanation = $"Scenario Simulator {InstrumentId}/{SymbolName} cannot derive an exact integer lot size from QuantityContract without a translation-ledger-truth-conflict";
        var lotSize = QuantityContract.UnitsPerLot * (decimal)QuantityContract.TransportUnitsPerNativeQuantity;
        // A fractional lot size such as 1000.5 is rejected rather than truncated.
        if (lotSize != decimal.Truncate(lotSize))
        {
            throw new InvalidDataException(unsupportedCapabilityExplanation + ".");
        }
        else if (lotSize > long.MaxValue)
        {
            // This guard keeps the later cast to long from overflowing.
            throw new InvalidDataException(unsupportedCapabilityExplanation + ".");
        }
        // The minimum, step and maximum quantities are converted from native to transport units by
        // the contract itself.
        return new ProtoOASymbol
        {
            SymbolId = SymbolId,
            Digits = Digits,
            PipPosition = PipPosition,
            LotSize = (long)lotSize,
            MinVolume = QuantityContract.ConvertNativeToTransport(
                            QuantityContract.MinimumQuantity, unsupportedCapabilityExplanation),
            StepVolume = QuantityContract.ConvertNativeToTransport(
                            QuantityContract.QuantityStep, unsupportedCapabilityExplanation),
            MaxVolume = QuantityContract.ConvertNativeToTransport(
                            QuantityContract.MaximumQuantity, unsupportedCapabilityExplanation),
        };
    }
}
