/*
 * Exposes futures contract lookups as HTTP handlers. Each handler validates and normalizes the
 * route code, passes it to an injected live-broker contract source with the optional exchange and
 * expiry filters, and wraps the answer in an IResult. Input that fails validation is answered with
 * a 400 through RithmicEndpoints.Error before the source is called.
 */
using System.Globalization;
using WELVORO.Core.Futures;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Endpoints;

public static partial class FuturesContractEndpoints
{
    public static async Task<IResult> GetFuturesContracts(
        string code,
        WELVORO.Core.LiveBroker.ILiveBrokerFuturesContractSource source,
        string? exchange = null,
        string? expiryMonth = null)
    {
        // The code check comes first, so a rejected root never reaches the broker source.
        if (!TryNormalizeCode(code, out var normalizedCode))
            return RithmicEndpoints.Error(400, "invalid_request_shape", "Futures root code is required.");

        var contracts = await source.GetFuturesContractsAsync(
            normalizedCode,
            NormalizeExchange(exchange),
            expiryMonth).ConfigureAwait(false);
        // ToList materializes the returned sequence before serialization; an empty result is still
        // a 200 with an empty array.
        return Results.Ok(contracts.ToList());
    }

    public static async Task<IResult> GetFuturesContractSpec(
        string code,
        WELVORO.Core.LiveBroker.ILiveBrokerFuturesContractSource source,
        string? exchange = null,
        string? expiryMonth = null)
    {
        if (!TryNormalizeCode(code, out var normalizedCode))
            return RithmicEndpoints.Error(400, "invalid_request_shape", "Futures contract symbol or root code is required.");

        var spec = await source.GetFuturesContractSpecAsync(
            normalizedCode,
            NormalizeExchange(exchange),
            expiryMonth).ConfigureAwait(false);
        // A null spec becomes a 404 whose message quotes the normalized code, not the raw route
        // value.
        return spec is null
            ? RithmicEndpoints.Error(404, "futures_contract_not_found", $"Futures contract '{normalizedCode}' was not found by the active live broker.")
            : Results.Ok(spec);
    }

    public static async Task<IResult> GetFuturesRollRecommendation(
        string code,
        WELVORO.Core.LiveBroker.ILiveBrokerFuturesContractSource source,
        DateTime? asOfUtc = null,
        string? exchange = null,
        string? mode = null,
        string? daysBeforeExpiry = null)
    {
        if (!TryNormalizeCode(code, out var normalizedCode))
            return RithmicEndpoints.Error(400, "invalid_request_shape", "Futures root code is required.");

        if (!TryParseRollMode(mode, out var parsedMode))
            return RithmicEndpoints.Error(400, "invalid_request_shape", $"Invalid futures roll mode '{mode}'.");

        // Starts from the default policy's value, so a missing or blank daysBeforeExpiry keeps the
        // default. For example, "10" gives 10, while "-1", "400" or "3.5" are rejected.
        var parsedDays = FuturesRollPolicy.Default.DaysBeforeExpiry;
        if (!string.IsNullOrWhiteSpace(daysBeforeExpiry) &&
            (!int.TryParse(daysBeforeExpiry, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedDays) || parsedDays < 0 || parsedDays > 365))
            return RithmicEndpoints.Error(400, "invalid_request_shape", "Invalid futures roll daysBeforeExpiry.");

        // The with-expression copies the default policy and overrides only mode and days, so every
        // other default setting carries through.
        var policy = FuturesRollPolicy.Default with
        {
            Mode = parsedMode,
            DaysBeforeExpiry = parsedDays,
        };

        // asOfUtc is forwarded as given, including null.
        var recommendation = await source.GetFuturesRollRecommendationAsync(
            normalizedCode,
            NormalizeExchange(exchange),
            policy,
            asOfUtc).ConfigureAwait(false);
        return Results.Ok(recommendation);
    }
}
