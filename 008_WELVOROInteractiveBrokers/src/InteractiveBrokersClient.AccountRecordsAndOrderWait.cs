/*
 * Handles account discovery, account-flag validation and order polling for the client. Account
 * records come from GET /accounts, and the configured account code must be among them before the
 * codes are stored and registered for scope. A second routine reads /accounts and /accounts/ and
 * rejects responses whose flags or account code do not match the configuration; it returns the
 * local UTC clock and the demo flag. Order waiting polls GetOrderAsync until a caller-supplied
 * predicate holds or roughly six seconds pass.
 */
using System.Net.Http;
using System.Text.Json;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    private async Task FetchAccountRecordsAsync(CancellationToken cancellationToken)
    {
        using JsonDocument document = await SendOptionsRequestAsync(HttpMethod.Get, "/accounts", null, cancellationToken, false, false, null).ConfigureAwait(false);
        JsonElement rootElement = document.RootElement;
        if (rootElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("The /accounts response is not a JSON array.");
        }

        // Non-object entries are dropped, as are entries with no non-blank code under accountCode,
        // accountId or id, so an empty array yields no codes and the check below throws.
        string[] returnedCodes = rootElement.EnumerateArray()
            .Where(element => element.ValueKind == JsonValueKind.Object)
            .Select(element => GetSingleStringProperty(element, new[] { "accountCode", "accountId", "id" }))
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(code => code!)
            .ToArray();

        // The match here ignores case.
        if (!returnedCodes.Contains(configuration.AccountCode, StringComparer.OrdinalIgnoreCase))
        {
            throw new InteractiveBrokersApiException("The configured account code " + configuration.AccountCode + " was not returned.", null, null);
        }

        // The codes are assigned only after validation, so a failed fetch keeps the earlier
        // accountCodes and skips RegisterAccountForScope.
        accountCodes = returnedCodes;
        RegisterAccountForScope();
    }

    private async Task<(DateTime, bool)> ReadServerTimeAsync(bool includeDemo, CancellationToken cancellationToken)
    {
        using JsonDocument accountsDocument = await SendOptionsRequestAsync(HttpMethod.Get, "/accounts", null, cancellationToken, false, true, null).ConfigureAwait(false);
        using JsonDocument accountDocument = await SendOptionsRequestAsync(HttpMethod.Get, "/accounts/", null, cancellationToken, false, true, null).ConfigureAwait(false);
        JsonElement accounts = accountsDocument.RootElement;
        JsonElement account = accountDocument.RootElement;

        // Passes only when isLive and limitOrder are present and true and limitOrderTrailing is
        // present and false; a missing flag or any other value throws.
        if (!TryGetBoolProperty(accounts, out bool isLive, new[] { "isLive" }) || !isLive
            || !TryGetBoolProperty(accounts, out bool limitOrder, new[] { "limitOrder" }) || !limitOrder
            || !TryGetBoolProperty(accounts, out bool limitOrderTrailing, new[] { "limitOrderTrailing" }) || limitOrderTrailing)
        {
            throw new InvalidDataException("The cTrader account response did not include isLive.");
        }

        bool hasDemoFlag = TryGetBoolProperty(account, out bool isDemo, new[] { "isDemo" });
        // With a non-demo configuration, an account flagged demo throws, and includeDemo being
        // true throws whatever the flags say; with a demo configuration the isDemo flag must be
        // present and true.
        if (!configuration.IsDemo)
        {
            if (hasDemoFlag && isDemo)
            {
                throw new InvalidDataException("This build is live-only and received a non-live cTrader account.");
            }

            if (includeDemo)
            {
                throw new InvalidDataException("The account response did not include isDemo.");
            }
        }
        else if (!hasDemoFlag || !isDemo)
        {
            throw new InvalidDataException("The account response did not include isDemo.");
        }

        string? accountCode = GetSingleStringProperty(account, new[] { "accountCode", "accountId", "id" });
        IReadOnlyList<string> listedCodes = ReadRequiredStringList(account, "brokerNames", "brokerName");
        // Uses ordinal, case-sensitive matching, unlike the fetch above; the code must equal
        // AccountCode and also appear in the brokerNames or brokerName list.
        if (!string.Equals(accountCode, AccountCode, StringComparison.Ordinal) || !listedCodes.Contains(AccountCode, StringComparer.Ordinal))
        {
            throw new InvalidDataException("The single-account response returned a different account code.");
        }

        // The time comes from the local clock, not from either response.
        return (DateTime.UtcNow, hasDemoFlag && isDemo);
    }

    private async Task<ProtoOAOrder> WaitForOrderAsync(long orderId, Func<ProtoOAOrder, bool> predicate, string step, CancellationToken cancellationToken)
    {
        // Because of the 400 ms delay, about fifteen polls fit before the deadline, plus request
        // time; the do-while always makes at least one poll.
        DateTime deadline = DateTime.UtcNow.AddSeconds(6.0);
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            ProtoOAOrder order = await GetOrderAsync(orderId, cancellationToken);
            // A null order is treated as not ready yet and is retried.
            if (order != null && predicate(order))
            {
                return order;
            }

            await Task.Delay(400, cancellationToken);
        }
        while (DateTime.UtcNow < deadline);

        // The step text tells the caller which stage timed out.
        throw new InteractiveBrokersApiException($"Step {step}: the order response for order id {orderId} was empty.", null, null);
    }
}
