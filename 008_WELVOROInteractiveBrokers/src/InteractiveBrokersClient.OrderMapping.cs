/*
 * Turns broker order JSON into protocol order objects and picks the contract lookup for a symbol.
 * Price reading collects every alias field that is present, skips blank strings only where the
 * order type allows them, and rejects aliases that disagree. Whether instruments are resolved as
 * crypto pairs or by general parsing depends on the configuration's crypto-only flag. Symbol
 * extraction from search suggestions checks a top-level type field first and then each entry of a
 * nested array.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data;
using Google.Protobuf;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using OpenAPI.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate {

    /// <summary>
    /// Passes the order and token to MapOrderCoreAsync and returns that task directly.
    /// </summary>
    private Task<ProtoOAOrder> MapOrderAsync(JsonElement order, CancellationToken cancellationToken, bool includeHistory = false) {
        return MapOrderCoreAsync(order, cancellationToken);
    }

    private static decimal? ReadOptionalPrice(JsonElement order, ProtoOAOrderType orderType, out bool blankPriceIgnored) {
        return ReadOptionalPrice(order, orderType, false, out blankPriceIgnored);
    }

    /// <summary>
    /// Reads the stop price when isStopPrice is true and the limit price otherwise, returning null
    /// when no alias holds a value.
    /// </summary>
    private static decimal? ReadOptionalPrice(JsonElement order, ProtoOAOrderType orderType, bool isStopPrice, out bool blankPriceIgnored) {
        blankPriceIgnored = false;
        var values = new List<decimal>();
        // A blank stop price is tolerated only on Market or Limit orders, and a blank limit price
        // only on Market or Stop orders; other order types send blanks on to the decimal reader.
        var blankAllowed = isStopPrice
            ? orderType is ProtoOAOrderType.Market or ProtoOAOrderType.Limit
            : orderType is ProtoOAOrderType.Market or ProtoOAOrderType.Stop;
        var propertyNames = isStopPrice
            ? new[] { Resources.Messages.Dn(), Resources.Messages.DO(), Resources.Messages.Do() }
            : new[] { Resources.Messages.Dl(), Resources.Messages.DM(), Resources.Messages.Dm(), Resources.Messages.DN() };

        foreach (var propertyName in propertyNames) {
            if (!order.TryGetProperty(propertyName, out var property) || property.ValueKind == JsonValueKind.Null) {
                continue;
            }

            // A skipped blank is reported through blankPriceIgnored rather than counted as a
            // price.
            if (blankAllowed
                && property.ValueKind == JsonValueKind.String
                && string.IsNullOrWhiteSpace(property.GetString())) {
                blankPriceIgnored = true;
                continue;
            }

            // Each alias is read on its own, so every field that is present adds its value for the
            // agreement check below.
            var value = ReadRequiredDecimal(order, new[] { propertyName });
            if (value.HasValue) {
                values.Add(value.GetValueOrDefault());
            }
        }

        // Aliases that repeat the same number pass: 101.5 and 101.5 return 101.5, while 101.5 and
        // 102 throw.
        if (values.Distinct().Count() > 1) {
            throw new InvalidDataException(Resources.Messages.DP());
        }

        return values.Count == 0 ? null : values[0];
    }

    /// <summary>
    /// Reads and replaces the clockOverride field.
    /// </summary>
    internal Func<DateTime> ExtendedHoursClock { get => clockOverride; set => clockOverride = value; }

    public IReadOnlyList<string> SupportedCryptoTimeInForce => InteractiveBrokersCryptoRules.SupportedTimeInForce;
    public bool IsCryptoVenue => configuration.CryptoOnly;
    private ContractRequest ResolveInstrument(string symbol)
    { return configuration.CryptoOnly ? BuildCryptoInstrument(symbol) : ParseInstrument(symbol); }
    /// <summary>
    /// The normalized pair must contain '/': for "BTC/USD" the base currency is "BTC", and without
    /// a slash IndexOf returns -1 and the range slice throws.
    /// </summary>
    private static ContractRequest BuildCryptoInstrument(string symbol) {
        var pair = InteractiveBrokersCryptoRules.NormalizePair(symbol);
        var baseCurrency = pair[..pair.IndexOf('/')];
        return new ContractRequest(pair, baseCurrency, Resources.Messages.Dp(), AssetClass.Crypto, Resources.Messages.al(), new InstrumentAlias[] { new InstrumentAlias(baseCurrency, null) }, new[] { pair, Resources.Messages.DQ() + baseCurrency });
    }

    private static bool TryReadSymbol(
        JsonElement suggestion,
        out string? symbol) {
        // A true result can still leave symbol null when none of the symbol fields are present.
        symbol = null;
        if (string.Equals(
            ReadOptionalString(
                suggestion,
                new[] { Resources.Messages.Dq(), Resources.Messages.DR(), Resources.Messages.Dr() }),
            Resources.Messages.Dp(),
            StringComparison.OrdinalIgnoreCase)) {
            symbol = ReadOptionalString(
                suggestion,
                new[] { Resources.Messages.DS(), Resources.Messages.Ds(), Resources.Messages.DT() });
            return true;
        }

        // When the top-level type does not match, the first array section whose type matches
        // supplies the symbol, falling back to a top-level field if that section has none.
        foreach (var section in GetArrayElements(suggestion, new[] { Resources.Messages.Dt() })) {
            if (!string.Equals(
                ReadOptionalString(section, new[] { Resources.Messages.Dq() }),
                Resources.Messages.Dp(),
                StringComparison.OrdinalIgnoreCase)) {
                continue;
            }

            symbol = ReadOptionalString(section, new[] { Resources.Messages.DS() })
                ?? ReadOptionalString(suggestion, new[] { Resources.Messages.DT() });
            return true;
        }

        return false;
    }
}
