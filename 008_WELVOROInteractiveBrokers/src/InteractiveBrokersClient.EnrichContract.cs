/*
 * Builds a fully described trading contract from a partial position snapshot. EnrichContractAsync
 * fetches the contract document for the snapshot's conid and reads its fields and nested payload.
 * It falls back to a second details lookup when the currency is blank. It then validates digits,
 * increments and magnifiers, derives integer volume limits and returns a copy of the snapshot with
 * those values. Crypto contracts go through one more normalization call before they are returned.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient
    : ILiveBrokerAccountPositions,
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
    private async Task<PositionSnapshot> EnrichContractAsync(
        PositionSnapshot result, CancellationToken cancellationToken)
    {
        // The document is disposed only when the method ends, which keeps every JsonElement read
        // below valid until the enriched snapshot is built.
        using var document = await SendDocumentRequestAsync(
            HttpMethod.Get,
            $"{Resources.Messages.mA()}{result.Conid}{Resources.Messages.ma()}",
            null,
            cancellationToken);
        var element = document.RootElement;
        var secType = ReadOptionalString(element, [Resources.Messages.Db()]);
        var currencyCode = ReadOptionalString(element, [Resources.Messages.mB()]);
        var symbol = ReadOptionalString(element, [Resources.Messages.DU()]);
        var multiplier = ReadRequiredDecimal(element, [Resources.Messages.mb()]);
        // Payload values are read only when both the root and the nested property are objects;
        // otherwise they stay null. A null priceIncrement is rejected at the validation below, so
        // any run that gets past it had a valid payload.
        JsonElement payload = default;
        var isValid = element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(Resources.Messages.mc(), out payload)
            && payload.ValueKind == JsonValueKind.Object;
        decimal? priceIncrement = isValid ? ReadRequiredDecimal(payload, [Resources.Messages.ey()]) : null;
        long? priceDigitCount = isValid ? ReadOptionalLong(payload, [Resources.Messages.mD()]) : null;
        long? sizeDigitCount = isValid ? ReadOptionalLong(payload, [Resources.Messages.md()]) : null;
        decimal? sizeIncrementAmount = isValid ? ReadRequiredDecimal(payload, [Resources.Messages.mE()]) : null;
        IReadOnlySet<NativeProviderOrderType> providerOrderTypes = isValid
            ? ParseFractionalOrderTypes(payload)
            : new HashSet<NativeProviderOrderType>();
        var currency = ReadOptionalString(element, [Resources.Messages.DD()])?.Trim().ToUpperInvariant();
        var magnifier = ReadRequiredDecimal(element, [Resources.Messages.DE(), Resources.Messages.De()]);
        decimal? payloadMagnifier = isValid ? ReadRequiredDecimal(payload, [Resources.Messages.De()]) : null;

        // Root and payload magnifiers may each be absent, but a present one must be positive, and
        // if both are present they must match. The payload value only fills in a missing root
        // value.
        if (magnifier is <= 0m
            || payloadMagnifier is <= 0m
            || magnifier.HasValue && payloadMagnifier.HasValue && magnifier != payloadMagnifier)
            throw new InteractiveBrokersApiException(
                $"{Resources.Messages.DC()}{result.Conid}{Resources.Messages.me()}");
        magnifier ??= payloadMagnifier;

        // A blank currency triggers a second details request; its magnifier must pass the same
        // positivity and agreement checks against whatever magnifier is already known.
        if (string.IsNullOrWhiteSpace(currency))
        {
            var details = await GetContractDetailsAsync(result.Conid, cancellationToken).ConfigureAwait(false);
            currency = ReadOptionalString(details, [Resources.Messages.DD()])?.Trim().ToUpperInvariant();
            var detailMagnifier = ReadRequiredDecimal(details, [Resources.Messages.DE(), Resources.Messages.De()]);
            if (detailMagnifier is <= 0m
                || magnifier.HasValue && detailMagnifier.HasValue && magnifier != detailMagnifier)
                throw new InteractiveBrokersApiException(
                    $"{Resources.Messages.DC()}{result.Conid}{Resources.Messages.me()}");
            magnifier ??= detailMagnifier;
        }

        // Cash contracts ignore the payload's size digit count and always use 9.
        var isCash = string.Equals(secType?.Trim(), Resources.Messages.Dp(), StringComparison.OrdinalIgnoreCase);
        if (isCash)
            sizeDigitCount = 9L;

        // Digit counts must lie in 0..9, which keeps the checked int casts below from overflowing
        // and bounds later digit arithmetic.
        if (string.IsNullOrWhiteSpace(secType)
            || string.IsNullOrWhiteSpace(currencyCode)
            || string.IsNullOrWhiteSpace(symbol)
            || string.IsNullOrWhiteSpace(currency)
            || !priceIncrement.HasValue
            || priceIncrement.Value <= 0m
            || !priceDigitCount.HasValue
            || priceDigitCount.Value is < 0 or > 9
            || !sizeDigitCount.HasValue
            || sizeDigitCount.Value is < 0 or > 9
            || !sizeIncrementAmount.HasValue
            || sizeIncrementAmount.Value <= 0m)
            throw new InteractiveBrokersApiException(
                $"{Resources.Messages.eX()}{result.Conid}{Resources.Messages.mF()}");

        if (!TryParseAssetClass(secType, out var assetClass))
            throw new InteractiveBrokersApiException(
                $"{Resources.Messages.eX()}{result.Conid}{Resources.Messages.cm()}{secType}{Resources.Messages.mf()}");

        // A missing multiplier passes; only a present value of zero or less is rejected.
        if (multiplier is <= 0m)
            throw new InteractiveBrokersApiException(
                $"{Resources.Messages.eX()}{result.Conid}{Resources.Messages.mC()}{multiplier?.ToString(Resources.Messages.@do())}{Resources.Messages.aE()}");

        var priceDigits = checked((int)priceDigitCount.Value);
        var sizeDigits = checked((int)sizeDigitCount.Value);
        // For non-cash contracts the existing entry in positionQuantities can raise the precision;
        // for example, sizeDigits 2 with a stored 4 gives volumeDigits 4. Cash contracts always
        // use sizeDigits.
        var volumeDigits = isCash || !positionQuantities.TryGetValue(result.Conid, out var existingDigits)
            ? sizeDigits
            : Math.Max(sizeDigits, existingDigits);
        // Forex prices carry one digit more than the execution price digits, so priceDigits 4
        // gives Digits 5; only a forex contract with priceDigits 9 can exceed the limit.
        var digits = assetClass == AssetClass.Forex ? priceDigits + 1 : priceDigits;
        if (digits > 9)
            throw new InteractiveBrokersApiException(
                $"{Resources.Messages.mH()}{result.Conid}{Resources.Messages.mh()}");

        // The decimal place count that GetDecimalPlaces reports for the price increment must equal
        // priceDigits, or the contract is rejected.
        if (GetDecimalPlaces(priceIncrement.Value) != priceDigits)
            throw new InteractiveBrokersApiException(
                $"{Resources.Messages.eX()}{result.Conid}{Resources.Messages.mG()}{priceIncrement.Value.ToString(Resources.Messages.@do())}{Resources.Messages.mg()}{priceDigits}{Resources.Messages.aE()}");

        // Forex lots are 100000 units. The listed non-forex classes use 1, and any other class
        // throws NotSupportedException.
        var lotMultiplier = assetClass switch
        {
            AssetClass.Forex => 100000m,
            AssetClass.Equity or AssetClass.Crypto or AssetClass.CFD or AssetClass.CFD or AssetClass.Future => 1m,
            _ => throw new NotSupportedException(
                $"{Resources.Messages.EX()}{assetClass}{Resources.Messages.mI()}")
        };

        // Lot size and size increment are both scaled at volumeDigits, so every volume value below
        // is in the same integer unit.
        var lotSize = ToRelativePriceChecked(lotMultiplier, volumeDigits, Resources.Messages.mi());
        var sizeIncrement = ToRelativePriceChecked(sizeIncrementAmount.Value, volumeDigits, Resources.Messages.mJ());
        // Fractional stepping needs at least one parsed order type and a non-zero sizeDigits. Its
        // step is PowerOfTen(volumeDigits - sizeDigits); volumeDigits 4 and sizeDigits 2 give
        // PowerOfTen(2).
        var fractional = sizeDigits > 0 && providerOrderTypes.Count > 0;
        var fractionalStep = PowerOfTen(volumeDigits - sizeDigits);
        var minVolume = isCash ? sizeIncrement : fractional ? fractionalStep : sizeIncrement;
        var stepVolume = isCash ? sizeIncrement : fractional ? fractionalStep : sizeIncrement;
        if (isCash)
        {
            decimal? minimumQuantity = isValid
                ? ReadRequiredDecimal(payload, [Resources.Messages.mj(), Resources.Messages.mK(), Resources.Messages.mk()])
                : null;
            if (minimumQuantity is > 0m)
            {
                var minimumUnits = ToRelativePriceChecked(minimumQuantity.Value, volumeDigits, Resources.Messages.mL());
                // The cash minimum is rounded up to the next multiple of the step: 250 units with
                // step 100 gives 250 + (100 - 50) % 100 = 300, while 300 stays 300.
                minVolume = Math.Max(minVolume, minimumUnits + (stepVolume - minimumUnits % stepVolume) % stepVolume);
            }
        }

        // This is the largest long reachable from minVolume in whole steps. With min 300 and step
        // 100, (long.MaxValue - 300) % 100 = 7, so the maximum ends in 800, and (max - 300) is a
        // multiple of 100.
        var maxVolume = long.MaxValue - (long.MaxValue - minVolume) % stepVolume;
        if (maxVolume < minVolume || (maxVolume - minVolume) % stepVolume != 0L)
            throw new InteractiveBrokersApiException(
                $"{Resources.Messages.eX()}{result.Conid}{Resources.Messages.ml()}");

        var incrementRules = ParsePriceIncrementRules(payload, priceIncrement.Value, priceDigits, result.Conid);
        // A snapshot's own exchange wins; otherwise SelectExchange picks from the document's
        // exchange field. Only cash contracts store this value.
        var exchange = result.Exchange ?? SelectExchange(ReadOptionalString(
            element, [Resources.Messages.DS(), Resources.Messages.mM(), Resources.Messages.Ds()]));

        // Cash tickers come from ResolvePairSymbol(symbol, currency). Other tickers come from
        // BuildNormalizedSymbolKey with currencyCode, asset class and currency.
        var enriched = result with
        {
            Symbol = symbol,
            DisplayTicker = isCash
                ? ResolvePairSymbol(symbol, currency)
                : BuildNormalizedSymbolKey(currencyCode, assetClass, currency),
            SecType = secType,
            AssetClass = assetClass,
            Exchange = isCash ? exchange : result.Exchange,
            Currency = currency,
            Digits = digits,
            PipPosition = ApplyAssetClassLotOffset(assetClass, priceDigits, currencyCode),
            VolumeDigits = volumeDigits,
            OrderVolumeDigits = sizeDigits,
            LotSize = lotSize,
            MinVolume = minVolume,
            StepVolume = stepVolume,
            MaxVolume = maxVolume,
            PriceIncrement = priceIncrement.Value,
            PriceIncrementRules = incrementRules,
            FractionalOrderTypes = providerOrderTypes,
            ContractMultiplier = multiplier,
            UnderlyingConid = ReadOptionalLong(element, [Resources.Messages.mm()]),
            PriceMagnifier = magnifier,
            ExecutionPriceDigits = priceDigits
        };

        // Only crypto contracts take the extra NormalizeContractAsync call; every other class
        // returns the enriched copy unchanged.
        return assetClass == AssetClass.Crypto
            ? await NormalizeContractAsync(enriched, cancellationToken).ConfigureAwait(false)
            : enriched;
    }
}
