/*
 * Reads account values, authentication status and the account list from the IB web API through the
 * client's shared request helpers. GetAccountValuesAsync connects first, reads the configured
 * account's portfolio summary, then loads ledger values to fill in missing equity and the PnL
 * figures. The two status methods use the options request helper with explicitRecovery set to
 * true, and throw InvalidDataException when a required field is absent.
 */
using System.Text.Json;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    public async Task<LiveBrokerAccountValues> GetAccountValuesAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await ConnectAsync(cancellationToken);
        decimal? equity;
        decimal? balance;
        string? currency;
        // The account code is URI-escaped so it forms a single path segment, and the summary
        // document is disposed before the ledger is loaded.
        using (var valueDocument = await SendDocumentRequestAsync(HttpMethod.Get, "portfolio/" + Uri.EscapeDataString(configuration.AccountCode) + "/summary", null, cancellationToken))
        {
            var values = valueDocument.RootElement;
            equity = ReadNullableDecimal(values, "NetLiquidation");
            balance = ReadNullableDecimal(values, "TotalCashValue");
            // The currency is looked up under the NetLiquidation and TotalCashValue entries and
            // then passed through NormalizeIsoCode.
            currency = NormalizeIsoCode(GetOptionalString(values, new[] { "NetLiquidation", "TotalCashValue" }));
        }
        // The ledger may be null, as the null-conditional reads below allow, so OpenPnl and DayPnl
        // can come back null.
        var ledger = await LoadAccountValuesAsync(cancellationToken);
        // Only equity falls back to the ledger; balance keeps whatever the summary gave.
        if (!equity.HasValue) equity = ledger?.NetLiquidation;
        // The call fails only when both values are missing. A summary with a balance of 1000 and
        // no equity, plus a null ledger, still returns with Equity null.
        if (!equity.HasValue && !balance.HasValue) throw new InvalidDataException("IB account summary for " + configuration.AccountCode + " did not include account values.");
        return new LiveBrokerAccountValues { Currency = currency, BalanceKind = "net-liquidation-proxy", Balance = balance, Equity = equity, OpenPnl = ledger?.UnrealizedPnl, DayPnl = ledger?.DailyPnl, AsOfUtc = DateTime.UtcNow, Source = "ib-web-api-account-summary" };
    }
    public async Task<InteractiveBrokersAuthenticationStatus> GetAuthenticationStatusAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return await RequestAuthenticationStatusAsync(true, cancellationToken);
    }
    /// <summary>
    /// explicitRecovery is passed straight to SendOptionsRequestAsync, and the public wrappers
    /// always pass true.
    /// </summary>
    private async Task<InteractiveBrokersAuthenticationStatus> RequestAuthenticationStatusAsync(bool explicitRecovery, CancellationToken cancellationToken)
    {
        using var document = await SendOptionsRequestAsync(HttpMethod.Get, "iserver/auth/status", null, cancellationToken, explicitRecovery, false, null);
        // All three flags are required, and each missing one raises its own InvalidDataException.
        if (!TryGetBoolProperty(document.RootElement, out var connected, new[] { "connected" })) throw new InvalidDataException("IB authentication status did not include the connected flag.");
        if (!TryGetBoolProperty(document.RootElement, out var authenticated, new[] { "authenticated" })) throw new InvalidDataException("IB authentication status did not include the authenticated flag.");
        if (!TryGetBoolProperty(document.RootElement, out var competing, new[] { "competing" })) throw new InvalidDataException("IB authentication status did not include the competing flag.");
        return new InteractiveBrokersAuthenticationStatus(authenticated, connected, competing);
    }
    public async Task<InteractiveBrokersAccountStatus> GetAccountStatusAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return await FetchAccountStatusAsync(true, cancellationToken);
    }
    private async Task<InteractiveBrokersAccountStatus> FetchAccountStatusAsync(bool explicitRecovery, CancellationToken cancellationToken)
    {
        using var document = await SendOptionsRequestAsync(HttpMethod.Get, "iserver/accounts", null, cancellationToken, explicitRecovery, false, null);
        var accounts = ReadRequiredStringList(document.RootElement, "accounts", "IB account status");
        // The selected account is tried under three property names, and a missing or whitespace
        // value is rejected on the next line.
        var selected = ReadOptionalString(document.RootElement, new[] { "selectedAccount", "selected_account", "acctId" });
        if (string.IsNullOrWhiteSpace(selected)) throw new InvalidDataException("IB account status did not include a selected account.");
        return new InteractiveBrokersAccountStatus(accounts, selected);
    }
}
