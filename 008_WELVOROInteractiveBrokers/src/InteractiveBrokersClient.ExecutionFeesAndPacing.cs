/*
 * Holds helpers for the Interactive Brokers Web API client. They compare an existing order's price
 * fields with desired ones, unwrap a JSON result array, and turn decimals into exact whole longs.
 * They also pick a request pacer for GET paths, keep execution fees per deal id, and check CFD
 * contracts against their forex underlying before caching conids. State is shared through
 * executionFees, instrumentsByConid and conidByCacheKey. A fee is only returned after
 * StoreExecutionFee has run for that deal, and contract matching needs the underlying to be in
 * instrumentsByConid already.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;

namespace WELVORO.InteractiveBrokers;

/// <summary>IBKR Web API implementation of the broker-neutral ops contract.</summary>
public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource,
    ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Returns true only when the order type matches and exactly the price fields for that type are
    /// set and exactly equal as doubles. Limit forbids a stop price and Stop forbids a limit price,
    /// while StopLimit needs both. Every other order type yields false, so such orders never count
    /// as matching.
    /// </summary>
    private static bool PriceFieldsMatch(ProtoOAOrder existing, ProtoOAOrderType orderType, double? desiredLimit, double? desiredTrigger)
    {
        if (existing.OrderType != orderType)
        {
            return false;
        }

        return orderType switch
        {
            ProtoOAOrderType.Limit => desiredLimit.HasValue && existing.HasLimitPrice && existing.LimitPrice == desiredLimit.Value
                && !existing.HasStopPrice,
            ProtoOAOrderType.Stop => desiredTrigger.HasValue && existing.HasStopPrice && existing.StopPrice == desiredTrigger.Value
                && !existing.HasLimitPrice,
            ProtoOAOrderType.StopLimit => desiredLimit.HasValue && desiredTrigger.HasValue && existing.HasLimitPrice && existing.HasStopPrice
                && existing.LimitPrice == desiredLimit.Value && existing.StopPrice == desiredTrigger.Value,
            _ => false
        };
    }

    /// <summary>
    /// Returns the results property only when the root is an object, its error property is missing,
    /// null or blank text, and the results value is an array. Any other shape throws
    /// InvalidDataException, so callers always receive an array.
    /// </summary>
    internal static JsonElement ExtractResultElement(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Object
            && (!root.TryGetProperty(Resources.Messages.cf(), out var error)
                || error.ValueKind == JsonValueKind.Null
                || string.IsNullOrWhiteSpace(error.ToString()))
            && root.TryGetProperty(Resources.Messages.cr(), out var results)
            && results.ValueKind == JsonValueKind.Array)
        {
            return results;
        }

        throw new InvalidDataException(Resources.Messages.Ea());
    }

    /// <summary>
    /// Scales a non-negative decimal by a positive whole multiplier and demands an exact whole
    /// result. For example, 1.25 × 100 gives 125, but 1.255 × 100 gives 125.5 and throws.
    /// </summary>
    internal static long MultiplyToLong(decimal value, decimal multiplier)
    {
        if (value < decimal.Zero)
        {
            throw new InvalidDataException(Resources.Messages.EB() + value.ToString(Resources.Messages.@do()) + Resources.Messages.aE());
        }

        // A multiplier of 100 passes, while 0, negative values or 0.5 are rejected.
        if (multiplier <= decimal.Zero || decimal.Truncate(multiplier) != multiplier)
        {
            throw new InvalidDataException(Resources.Messages.Eb() + multiplier.ToString(Resources.Messages.@do()) + Resources.Messages.aE());
        }

        decimal product;
        // Decimal multiplication throws OverflowException past the decimal range, and it is
        // rewrapped here so callers see a single exception type.
        try
        {
            product = value * multiplier;
        }
        catch (OverflowException ex)
        {
            throw new InvalidDataException(Resources.Messages.EC(), ex);
        }

        // Since value ≥ 0 and multiplier > 0, the product cannot be negative, so this upper bound
        // is enough for the cast below to fit in a long.
        if (decimal.Truncate(product) != product || product > long.MaxValue)
        {
            throw new InvalidDataException(
                Resources.Messages.Ec() + value.ToString(Resources.Messages.@do())
                + Resources.Messages.ED() + multiplier.ToString(Resources.Messages.@do())
                + Resources.Messages.dJ() + Resources.Messages.Ed());
        }

        return (long)product;
    }

    /// <summary>
    /// Only GET requests are paced. Leading whitespace is trimmed and the prefixes are tried in
    /// order, with the first match winning. A null result means the request runs without a pacer.
    /// </summary>
    private RequestPacer? GetRequestPacer(HttpMethod method, string path)
    {
        if (!string.Equals(method.Method, HttpMethod.Get.Method, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        ReadOnlySpan<char> trimmedPath = path.AsSpan().TrimStart();
        if (trimmedPath.StartsWith(Resources.Messages.EE(), StringComparison.OrdinalIgnoreCase))
        {
            return PrimaryPacer;
        }

        if (trimmedPath.StartsWith(Resources.Messages.Ee(), StringComparison.OrdinalIgnoreCase))
        {
            return MarketDataGate;
        }

        if (trimmedPath.StartsWith(Resources.Messages.EF(), StringComparison.OrdinalIgnoreCase))
        {
            return PartitionedPnlRequestPacer;
        }

        return null;
    }

    /// <summary>
    /// Validates the ids and checks cancellation, then returns fees only for deal ids already
    /// stored. Unknown ids are silently skipped, and an id given twice appears twice. The task
    /// completes synchronously.
    /// </summary>
    public Task<IReadOnlyList<LiveBrokerExecutionFee>> GetExecutionFeesAsync(IReadOnlyList<long> dealIds, CancellationToken cancellationToken = default)
    {
        new LiveBrokerExecutionFeesRequest { DealIds = dealIds }.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<LiveBrokerExecutionFee>>(
            dealIds.Where(executionFees.ContainsKey).Select(GetExecutionFee).ToArray());
    }

    /// <summary>
    /// Reads the currency from two optional properties. Each one present must be a three-letter
    /// ASCII string and is upper-cased. When both are present they must agree, and when neither is
    /// present the currency stays null.
    /// </summary>
    private void StoreExecutionFee(long dealId, decimal commission, JsonElement execution)
    {
        string? currency = null;
        string[] propertyNames = [Resources.Messages.Ef(), Resources.Messages.EG()];
        foreach (var propertyName in propertyNames)
        {
            if (!execution.TryGetProperty(propertyName, out var property) || property.ValueKind == JsonValueKind.Null)
            {
                continue;
            }

            if (property.ValueKind != JsonValueKind.String)
            {
                throw new InvalidDataException(Resources.Messages.Eg());
            }

            var code = property.GetString()!;
            if (code.Length != 3 || !code.All(char.IsAsciiLetter))
            {
                throw new InvalidDataException(Resources.Messages.EH());
            }

            code = code.ToUpperInvariant();
            if (currency == null)
            {
                currency = code;
            }
            else if (currency != code)
            {
                throw new InvalidDataException(Resources.Messages.Eh());
            }
        }

        // Commission is negated, so a commission of 1.5 is stored as a fee of -1.5. A later call
        // for the same deal replaces the earlier fee.
        var fee = new LiveBrokerExecutionFee(dealId, -commission, currency).EnsureValid();
        executionFees.AddOrUpdate(dealId, fee, (_, _) => fee);
    }

    /// <summary>
    /// Removes the last four characters when the symbol ends with this suffix, then builds the key
    /// as a Forex symbol in the given currency.
    /// </summary>
    private static string NormalizeInstrumentSymbol(string symbol, string currency)
    {
        string baseSymbol = symbol.EndsWith(Resources.Messages.O(), StringComparison.OrdinalIgnoreCase)
            ? symbol.Substring(0, symbol.Length - 4)
            : symbol;
        return BuildNormalizedSymbolKey(baseSymbol, AssetClass.Forex, currency);
    }

    /// <summary>
    /// The CFD must match on security type, quote currency and normalized symbol. Its route must
    /// use the underlying, with execution on this conid and data on its underlying conid. That
    /// underlying must be a cached forex instrument in the same currency with the same normalized
    /// symbol; if any link is missing, the method returns false.
    /// </summary>
    private bool MatchesContractQuery(PositionSnapshot instrument, ContractRequest request)
    {
        if (instrument.AssetClass != AssetClass.CFD
            || !string.Equals(instrument.SecType, Resources.Messages.f(), StringComparison.OrdinalIgnoreCase)
            || instrument.Currency != request.QuoteCurrency
            || NormalizeInstrumentSymbol(instrument.DisplayTicker, instrument.Currency) != request.BaseSymbol)
        {
            return false;
        }

        var route = instrument.MarketDataRoute;
        if (route == null
            || !route.UsesUnderlying
            || route.ExecutionConid != instrument.Conid
            || instrument.UnderlyingConid != route.DataConid
            || !string.Equals(route.DataSecurityType, Resources.Messages.EI(), StringComparison.OrdinalIgnoreCase)
            || !instrumentsByConid.TryGetValue(route.DataConid, out var underlying)
            || !string.Equals(underlying.SecType, Resources.Messages.EI(), StringComparison.OrdinalIgnoreCase)
            || underlying.AssetClass != AssetClass.Forex
            || underlying.Currency != request.QuoteCurrency)
        {
            return false;
        }

        return NormalizeInstrumentSymbol(underlying.DisplayTicker, underlying.Currency) == request.BaseSymbol;
    }

    /// <summary>
    /// Throws instead of returning a mismatched instrument, so cache keys are only written for an
    /// instrument that passes the check. Each key is overwritten with this conid.
    /// </summary>
    private PositionSnapshot RegisterContractCacheKeys(ContractRequest request, PositionSnapshot instrument)
    {
        EnsureSupported(instrument);
        if (!MatchesContractQuery(instrument, request))
        {
            throw new InteractiveBrokersApiException(Resources.Messages.Ei(), null, null);
        }

        foreach (var cacheKey in request.CacheKeys)
        {
            conidByCacheKey[cacheKey] = instrument.Conid;
        }

        return instrument;
    }
}
