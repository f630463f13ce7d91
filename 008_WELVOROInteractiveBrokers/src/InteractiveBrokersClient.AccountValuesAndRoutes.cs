/*
 * Reads per-account values out of a JSON response, picks one account's values by key prefix,
 * checks a position's contract against broker contract details, and builds the market-data route
 * and display ticker for a position. ApplyContractDetails returns a copy of a snapshot with a
 * missing currency or price magnifier filled in from the details. BuildMarketDataRoute reads those
 * same snapshot fields and uses 1 when the magnifier is still null. ReleasePacingSession drops the
 * cached entry for the current pacing scope.
 */
using System.Linq;
using System.Text.Json;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient :
    ILiveBrokerAccountPositions,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerCapabilityGate,
    ILiveBrokerEquityHistorySource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerPositionUnrealizedPnlSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerProtectionResizePolicy,
    IInteractiveBrokersClient,
    IDisposable,
    IInteractiveBrokersProtectedOrders
{
    private static IReadOnlyDictionary<string, AccountValues> ParseAccountValues(JsonElement root)
    {
        // Keys compare case-insensitively, so account names that differ only in case share one
        // entry, and the later one wins through the indexer assignment below.
        var values = new Dictionary<string, AccountValues>(StringComparer.OrdinalIgnoreCase);
        // A root that is not an object, or a missing or non-object accounts property, gives an
        // empty dictionary rather than an error.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(Resources.Messages.cY(), out JsonElement accounts)
            || accounts.ValueKind != JsonValueKind.Object)
        {
            return values;
        }

        foreach (JsonProperty account in accounts.EnumerateObject())
        {
            JsonElement value = account.Value;
            // Non-object account entries are skipped without error.
            if (value.ValueKind != JsonValueKind.Object)
                continue;

            values[account.Name] = new AccountValues(
                ReadRequiredDecimal(account.Value, new[] { Resources.Messages.cy() }),
                ReadRequiredDecimal(account.Value, new[] { Resources.Messages.cZ() }),
                ReadRequiredDecimal(account.Value, new[] { Resources.Messages.cz() }));
        }

        return values;
    }

    private static AccountValues? FindAccountValues(
        IReadOnlyDictionary<string, AccountValues> values,
        string prefix)
    {
        // The exact key (prefix plus a fixed suffix) wins. Otherwise the first key starting with
        // the prefix in ordinal order is used, so with keys "ABC2" and "ABC1" and prefix "ABC",
        // "ABC1" is returned. The result is null when nothing matches.
        if (values.TryGetValue(prefix + Resources.Messages.DA(), out AccountValues? exact))
            return exact;

        return values
            .Where(pair => pair.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => pair.Value)
            .FirstOrDefault();
    }

    private void ReleasePacingSession()
    {
        // TryRemove does nothing when the scope has no entry, so repeated calls are harmless.
        PortfolioCache.TryRemove(PacingScope, out _);
    }

    private static InteractiveBrokersMarketDataRoute BuildMarketDataRoute(PositionSnapshot contract)
    {
        // The same ticker and conid fill both the execution and the data slots of the route.
        return new InteractiveBrokersMarketDataRoute(
            BuildDisplayTicker(contract),
            contract.Conid,
            BuildDisplayTicker(contract),
            contract.Conid,
            contract.AssetClass,
            contract.Currency,
            Resources.Messages.p(),
            false,
            $"{Resources.Messages.Da()}{contract.Conid}{Resources.Messages.Cw()}{contract.SecType}{Resources.Messages.DB()}")
        {
            ExecutionSecurityType = contract.SecType,
            DataSecurityType = contract.SecType,
            PriceMagnifier = contract.PriceMagnifier.GetValueOrDefault(1m),
        };
    }

    private static PositionSnapshot ApplyContractDetails(PositionSnapshot contract, JsonElement details)
    {
        // A missing sec type in the details never equals the contract's non-null sec type, so it
        // also throws.
        if (!string.Equals(
                ReadOptionalString(details, new[] { Resources.Messages.Db() }),
                contract.SecType,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InteractiveBrokersApiException(
                $"{Resources.Messages.DC()}{contract.Conid}{Resources.Messages.Dc()}");
        }

        // A currency mismatch only throws when both sides are non-blank; a blank side is filled in
        // below instead.
        string? currency = ReadOptionalString(details, new[] { Resources.Messages.DD() })?.Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(currency)
            && !string.IsNullOrWhiteSpace(contract.Currency)
            && !string.Equals(currency, contract.Currency, StringComparison.OrdinalIgnoreCase))
        {
            throw new InteractiveBrokersApiException(
                $"{Resources.Messages.DC()}{contract.Conid}{Resources.Messages.Dd()}");
        }

        decimal? priceMagnifier = ReadRequiredDecimal(
            details,
            new[] { Resources.Messages.DE(), Resources.Messages.De() });
        // Lifted comparisons with null are false, so a null magnifier on either side passes. Zero
        // or negative values fail, as do two present values that differ, such as 100 against 10.
        if (priceMagnifier <= 0m
            || contract.PriceMagnifier <= 0m
            || (priceMagnifier.HasValue
                && contract.PriceMagnifier.HasValue
                && priceMagnifier != contract.PriceMagnifier))
        {
            throw new InteractiveBrokersApiException(
                $"{Resources.Messages.DC()}{contract.Conid}{Resources.Messages.DF()}");
        }

        // Values already on the contract take precedence. For example, a contract with a null
        // magnifier and details giving 100 comes out with 100.
        return contract with
        {
            Currency = string.IsNullOrWhiteSpace(contract.Currency) ? currency : contract.Currency,
            PriceMagnifier = contract.PriceMagnifier ?? priceMagnifier,
        };
    }

    private static string BuildDisplayTicker(PositionSnapshot contract)
    {
        string secType = contract.SecType.ToUpperInvariant();
        if (secType == Resources.Messages.f())
        {
            // The suffix is added only when it is missing, so repeated calls do not stack it.
            return contract.DisplayTicker.EndsWith(Resources.Messages.O(), StringComparison.OrdinalIgnoreCase)
                ? contract.DisplayTicker
                : contract.DisplayTicker + Resources.Messages.O();
        }

        // Unlike the branch above, this suffix is appended without checking whether it is already
        // present.
        if (secType == Resources.Messages.Df())
            return contract.DisplayTicker + Resources.Messages.aC();

        return contract.DisplayTicker;
    }

}
