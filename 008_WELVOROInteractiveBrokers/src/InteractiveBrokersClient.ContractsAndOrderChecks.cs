/*
 * Turns IBKR contract-search JSON into crypto position snapshots, picks the contract that matches
 * a requested symbol, and applies the per-asset-class rules used when building an order.
 * ParseContracts feeds FindContract. The time-in-force, order-type, payload and price-increment
 * helpers then shape an order for the chosen contract. Which asset class is allowed at all depends
 * on the CryptoOnly setting. ParseAccountValue separately sums the market value of matching
 * account rows for one conid and currency.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using OpenAPI.Net;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Keeps only entries that have a positive conid, a symbol description containing "CRYPTO", an
    /// exchange parsed from that description and a non-blank localSymbol. Any other entry is
    /// skipped silently, so an empty or unmatched result yields an empty list.
    /// </summary>
    private static IReadOnlyList<PositionSnapshot> ParseContracts(JsonElement result)
    {
        var definitions = new List<PositionSnapshot>();
        foreach (var item in EnumerateArrayElements(result))
        {
            var conid = ReadOptionalLong(item, ["conid", "Conid"]);
            if (!conid.HasValue
                || conid.Value <= 0
                || !TryReadSymbol(item, out var description)
                || description is null
                || description.Length == 0
                || !description.Contains("CRYPTO", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var exchange = ParseCryptoExchange(description);
            if (exchange is null)
            {
                continue;
            }
            // The trimmed, upper-cased localSymbol is used for both ticker fields of the snapshot,
            // so "btc.usd " becomes "BTC.USD". The numeric fields start at zero.
            var localSymbol = ReadOptionalString(item, ["localSymbol", "LocalSymbol"]);
            if (string.IsNullOrWhiteSpace(localSymbol))
            {
                continue;
            }
            definitions.Add(new PositionSnapshot(
                conid.Value,
                localSymbol.Trim().ToUpperInvariant(),
                localSymbol.Trim().ToUpperInvariant(),
                "CRYPTO",
                AssetClass.Crypto,
                ReadOptionalString(item, ["currency"]),
                0,
                0,
                0,
                0,
                0,
                0,
                0,
                null,
                [],
                new HashSet<NativeProviderOrderType>(),
                null)
            { Exchange = exchange });
        }
        return definitions;
    }

    /// <summary>
    /// A contract matches on either display ticker versus RawSymbol or symbol versus BaseSymbol,
    /// ignoring case, and must pass IsLiveCrypto. OrderBy is stable, so Paxos contracts come first
    /// and ties keep their parsed order. If nothing survives, it throws instead of returning null.
    /// </summary>
    private static PositionSnapshot FindContract(IReadOnlyList<PositionSnapshot> contracts, ContractRequest request)
    {
        var normalized = contracts
            .Where(contract => string.Equals(contract.DisplayTicker, request.RawSymbol, StringComparison.OrdinalIgnoreCase)
                || string.Equals(contract.Symbol, request.BaseSymbol, StringComparison.OrdinalIgnoreCase))
            .Where(IsLiveCrypto)
            .ToList()
            .OrderBy(contract => string.Equals(contract.Exchange, InteractiveBrokersCryptoRules.Paxos, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .FirstOrDefault();
        return normalized ?? throw new InteractiveBrokersApiException($"No Interactive Brokers crypto contract matched {request.RawSymbol} ({request.BaseSymbol}).", null, null);
    }

    /// <summary>
    /// Only a USD currency passes; the comparison ignores case and surrounding spaces. A null or
    /// blank currency throws, and null is reported as "no currency".
    /// </summary>
    private static string ResolvePairSymbol(string pair, string? currency)
    {
        var normalized = currency?.Trim();
        return !string.Equals(normalized, "USD", StringComparison.OrdinalIgnoreCase)
            ? throw new InteractiveBrokersApiException($"Interactive Brokers crypto trading for {pair} requires USD account currency. IBKR returned {currency ?? "no currency"}.", null, null)
            : InteractiveBrokersCryptoRules.NormalizePair(pair);
    }

    /// <summary>
    /// The two modes exclude each other. With CryptoOnly set, only crypto contracts are supported;
    /// otherwise only non-crypto contracts are.
    /// </summary>
    private bool IsSupportedAsset(PositionSnapshot contract) => !configuration.CryptoOnly
        ? contract.AssetClass != AssetClass.Crypto
        : contract.AssetClass == AssetClass.Crypto;

    /// <summary>
    /// Checks the contract against the current mode, and the exception text names whichever asset
    /// class was rejected.
    /// </summary>
    private void EnsureSupported(PositionSnapshot contract)
    {
        if (!IsSupportedAsset(contract))
        {
            var message = configuration.CryptoOnly
                ? $"{contract.DisplayTicker} resolved as {contract.AssetClass}. InteractiveBrokers live execution not supported by the current InteractiveBrokers configuration."
                : contract.DisplayTicker + " resolved as crypto. InteractiveBrokers live execution is not supported for IBKR crypto contracts.";
            throw new NotSupportedException(message);
        }
    }

    /// <summary>
    /// Non-crypto orders accept only DAY, and a null request defaults to DAY; for example "day"
    /// returns "DAY" while "GTC" throws. Crypto orders defer to the shared crypto rules, passing
    /// whether the order is a market order, and the result is upper-cased.
    /// </summary>
    private static string ResolveOrderTimeInForce(PositionSnapshot contract, string orderType, string? requested)
    {
        if (contract.AssetClass != AssetClass.Crypto)
        {
            if (requested is null)
            {
                return "DAY";
            }
            return string.Equals(requested, "DAY", StringComparison.OrdinalIgnoreCase)
                ? "DAY"
                : throw new NotSupportedException("InteractiveBrokers non-crypto orders support only DAY time in force.");
        }
        var isMarketOrder = string.Equals(orderType, LiveOrderTypes.Market, StringComparison.OrdinalIgnoreCase);
        return InteractiveBrokersCryptoRules.ResolveTimeInForce(isMarketOrder, requested).ToUpperInvariant();
    }

    /// <summary>
    /// Non-crypto contracts accept any order type here. Crypto contracts allow only Market and
    /// Limit, compared with ordinal, case-sensitive string equality.
    /// </summary>
    private static void ValidateOrderType(PositionSnapshot contract, string orderType)
    {
        if (contract.AssetClass != AssetClass.Crypto)
        {
            return;
        }
        if (orderType == LiveOrderTypes.Market || orderType == LiveOrderTypes.Limit)
        {
            return;
        }
        throw new NotSupportedException($"InteractiveBrokers crypto order type '{orderType}' is not implemented by the authored lifecycle proof.");
    }

    /// <summary>
    /// For crypto the payload's conid entry is replaced by a conid@exchange string, so conid 12345
    /// on exchange X becomes "12345@X". A crypto contract with no exchange throws before the
    /// payload is touched. Non-crypto payloads are left unchanged.
    /// </summary>
    private static void PopulateContractPayload(PositionSnapshot contract, IDictionary<string, object> payload)
    {
        if (contract.AssetClass != AssetClass.Crypto)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(contract.Exchange))
        {
            throw new InteractiveBrokersApiException($"Orders for {contract.DisplayTicker} must not include a native cTrader symbol ID. IBKR conid {contract.Conid} is the live identity.", null, null);
        }

        payload.Remove("conid");
        payload["conid"] = $"{contract.Conid}@{contract.Exchange}";
    }

    /// <summary>
    /// Walks the rules in list order and keeps the last rule whose LowerEdge is at or below the
    /// price, stopping at the first edge above it. With rules (0, 0.01) and (100, 0.1), a price of
    /// 150 yields 0.1 and a price of 50 yields 0.01. A price below the first edge still gets the
    /// first rule's increment.
    /// </summary>
    private decimal FindPriceIncrement(PositionSnapshot contract, decimal price)
    {
        if (contract.PriceIncrementRules.Count <= 0)
        {
            throw new InvalidDataException($"IBKR crypto contract {contract.DisplayTicker} lacks live price increment rules.");
        }
        var fallback = contract.PriceIncrementRules[0];
        foreach (var rule in contract.PriceIncrementRules)
        {
            if (price < rule.LowerEdge)
            {
                break;
            }
            fallback = rule;
        }
        return fallback.Increment;
    }

    /// <summary>
    /// Calls EnumerateArray directly, so the result must be a JSON array. An empty array returns 0.
    /// </summary>
    internal static decimal ParseAccountValue(JsonElement result, long conid, string currency)
    {
        var total = 0.0m;
        foreach (var item in result.EnumerateArray())
        {
            var itemCurrency = ReadOptionalString(item, ["currency", "Currency"]);
            // A row with no currency field is kept; only a currency that is present and different
            // is skipped.
            if (itemCurrency is not null && !string.Equals(itemCurrency, currency, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // A row with no conid reads as null and never equals the requested conid, so it is
            // skipped.
            var itemConid = ReadOptionalLong(item, ["conid", "Conid"]);
            if (itemConid != conid)
            {
                continue;
            }
            var secType = ReadOptionalString(item, ["secType", "SecType"])?.Trim().ToUpperInvariant();
            var isIncluded = secType == "CRYPTO" || secType == Resources.Messages.dh();
            if (!isIncluded)
            {
                continue;
            }
            // The segment is normalized by removing a resource-defined substring and upper-casing
            // the rest, then it must appear in AccountTagNames.
            var segment = ReadOptionalString(item, ["segment", "Segment"])?.Replace(Resources.Messages.dJ(), string.Empty).ToUpperInvariant();
            if (segment is null || !AccountTagNames.Contains(segment))
            {
                continue;
            }
            var value = ReadRequiredDecimal(item, ["mktValue", "MktValue", "marketValue", "MarketValue"]);
            // When no market value field is present, the value falls back to settled cash minus
            // the commodities field, with a missing field counting as 0. For example, settled 100
            // and commodities 30 give 70.
            if (!value.HasValue)
            {
                var settled = ReadRequiredDecimal(item, ["settledCash", "SettledCash", "adjustSettlMoney", "AdjustSettlMoney"]).GetValueOrDefault();
                var commission = ReadRequiredDecimal(item, ["commodities", "Commodities"]).GetValueOrDefault();
                value = settled - commission;
            }
            // A negative row value adds nothing to the total, so a row worth -5 leaves the total
            // unchanged.
            total += Math.Max(0m, value.Value);
        }
        return total;
    }
}
