/*
 * Builds the price and quantity contract descriptions for a broker symbol from its contract data.
 * Both methods follow the same path: check that the client is not disposed, reject a non-positive
 * id, connect market data, and then load the contract. The price contract maps the contract's
 * increment rules. The quantity contract derives its unit, lot size, multiplier and volume limits
 * from the asset class, and enriches futures first. Each result passes through EnsureValid with a
 * label that carries the ticker and symbol id.
 */
namespace WELVORO.InteractiveBrokers;

using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static WELVORO.Engine.Native.NativeEngine;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    public async Task<LiveBrokerPriceContract> GetPriceContractAsync(long symbolId, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // Zero and negative ids are rejected before any connection is attempted.
        if (symbolId <= 0)
            throw new ArgumentOutOfRangeException(Resources.Messages.IL());

        // Market data is connected before the contract lookup, in both methods.
        await ConnectMarketDataAsync(cancellationToken);
        var contract = await GetContractAsync(symbolId, cancellationToken);

        // Each increment rule maps one-to-one, keeping its order.
        return new LiveBrokerPriceContract
        {
            IncrementRules = contract.PriceIncrementRules.Select(ToPriceIncrementRule).ToArray(),
        }.EnsureValid($"{Resources.Messages.DC()}{contract.DisplayTicker}{Resources.Messages.Cw()}{symbolId}{Resources.Messages.nI()}");
    }

    public async Task<LiveBrokerQuantityContract> GetQuantityContractAsync(long symbolId, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        if (symbolId <= 0)
            throw new ArgumentOutOfRangeException(Resources.Messages.IL());

        await ConnectMarketDataAsync(cancellationToken);
        var contract = await GetContractAsync(symbolId, cancellationToken);
        // Only futures are enriched, and the multiplier check below reads the enriched contract.
        if (contract.AssetClass == AssetClass.Future)
            contract = await EnrichContractAsync(contract, cancellationToken);

        // Option and CFD contracts throw here, so the lot-size switch below never sees them.
        var quantityUnit = contract.AssetClass switch
        {
            AssetClass.Equity => OrderQuantityUnit.Shares,
            AssetClass.Forex or AssetClass.Crypto => OrderQuantityUnit.Units,
            AssetClass.Future => OrderQuantityUnit.Contracts,
            AssetClass.Option or AssetClass.CFD => throw new NotSupportedException(
                $"{Resources.Messages.EX()}{contract.AssetClass}{Resources.Messages.ni()}" + Resources.Messages.nJ()),
            _ => throw new InvalidDataException(
                $"{Resources.Messages.DC()}{contract.DisplayTicker}{Resources.Messages.nj()}{contract.AssetClass}{Resources.Messages.aE()}"),
        };

        // A forex lot is 100000 units, so a quantity of 0.5 lots means 50000 units. Equities,
        // futures and crypto count one unit per lot.
        var unitsPerLot = contract.AssetClass switch
        {
            AssetClass.Forex => 100000m,
            AssetClass.Equity or AssetClass.Future or AssetClass.Crypto => 1m,
            _ => throw new InvalidDataException(
                $"{Resources.Messages.DC()}{contract.DisplayTicker}{Resources.Messages.nL()}{contract.AssetClass}{Resources.Messages.aE()}"),
        };

        // A lifted comparison against null yields false, so a missing, zero or negative future
        // multiplier throws.
        if (contract.AssetClass == AssetClass.Future && !(contract.ContractMultiplier > 0m))
            throw new InteractiveBrokersApiException(
                $"{Resources.Messages.nK()}{contract.DisplayTicker}{Resources.Messages.Cw()}{symbolId}{Resources.Messages.nk()}",
                null,
                null);

        // Non-futures without a multiplier default to 1.
        var contractMultiplier = contract.ContractMultiplier.HasValue ? contract.ContractMultiplier.Value : 1m;
        // The transport scale uses the same VolumeDigits that converts the minimum, step and
        // maximum volumes below.
        var transportUnitsPerNativeQuantity = PowerOfTen(contract.VolumeDigits);

        return new LiveBrokerQuantityContract
        {
            QuantityUnit = quantityUnit,
            UnitsPerLot = unitsPerLot,
            ContractMultiplier = contractMultiplier,
            MinimumQuantity = ConvertProviderPrice(contract.MinVolume, contract.VolumeDigits),
            QuantityStep = ConvertProviderPrice(contract.StepVolume, contract.VolumeDigits),
            MaximumQuantity = ConvertProviderPrice(contract.MaxVolume, contract.VolumeDigits),
            TransportUnitsPerNativeQuantity = transportUnitsPerNativeQuantity,
        }.EnsureValid($"{Resources.Messages.DC()}{contract.DisplayTicker}{Resources.Messages.Cw()}{symbolId}{Resources.Messages.nI()}");
    }
}
