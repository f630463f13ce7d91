/*
 * Checks that the brokerage session is ready, then brings up market data under a lock.
 * WaitForReadyAsync checks authentication flags and account status in turn and throws on the first
 * failure. Unless it is a retry, it selects the configured account if another one is active, then
 * stores the account list, registers the scope, starts polling and drains events.
 * ConnectMarketDataAsync serialises callers with connectLock and marks streams started only after
 * the readiness checks pass.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using OpenAPI;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    private async Task WaitForReadyAsync(CancellationToken cancellationToken, bool forceRefresh, bool isRetry)
    {
        // The same forceRefresh value goes to every status fetch and to the account-selection
        // request below.
        InteractiveBrokersAuthenticationStatus authentication = await RequestAuthenticationStatusAsync(forceRefresh, cancellationToken);
        if (!authentication.Authenticated)
        {
            throw new InteractiveBrokersApiException(Resources.Messages.Ms());
        }
        if (!authentication.Connected)
        {
            throw new InteractiveBrokersApiException(Resources.Messages.MT());
        }
        if (authentication.Competing)
        {
            throw new InteractiveBrokersApiException(Resources.Messages.Mt());
        }

        InteractiveBrokersAccountStatus status = await FetchAccountStatusAsync(forceRefresh, cancellationToken);
        IReadOnlyList<string> accounts = status.Accounts;
        string selectedAccount = status.SelectedAccount;
        // The empty-list check comes first, so a session with no accounts gets its own error
        // rather than the account-not-found one.
        if (accounts.Count == 0)
        {
            throw new InteractiveBrokersApiException(Resources.Messages.MU());
        }
        // The match ignores case, so a listed "du123" satisfies a configured "DU123".
        if (!accounts.Contains(configuration.AccountCode, StringComparer.OrdinalIgnoreCase))
        {
            throw new InteractiveBrokersApiException(Resources.Messages.Mu() + configuration.AccountCode + Resources.Messages.MV());
        }
        // A retry returns here, so it skips account selection, the accountCodes update, scope
        // registration, polling and event draining.
        if (isRetry)
        {
            logger?.LogInformation(Resources.Messages.Mv(), configuration.AccountCode, configuration.BaseUrl);
            return;
        }

        // Selection is only requested when the configured code is non-blank and differs from the
        // currently selected account.
        if (!string.IsNullOrWhiteSpace(configuration.AccountCode) && !string.Equals(selectedAccount, configuration.AccountCode, StringComparison.OrdinalIgnoreCase))
        {
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                [Resources.Messages.dF()] = configuration.AccountCode
            };
            // The response body is never read. Success is judged only by refetching status and
            // requiring the configured account to be both listed and selected.
            using (JsonDocument response = await SendOptionsRequestAsync(HttpMethod.Post, Resources.Messages.MW(), payload, cancellationToken, forceRefresh, false, null))
            {
                status = await FetchAccountStatusAsync(forceRefresh, cancellationToken);
                if (status.Accounts.Count == 0
                    || !status.Accounts.Contains(configuration.AccountCode, StringComparer.OrdinalIgnoreCase)
                    || !string.Equals(status.SelectedAccount, configuration.AccountCode, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InteractiveBrokersApiException(Resources.Messages.Mw() + configuration.AccountCode + Resources.Messages.cm());
                }
            }
        }

        // The accounts from the latest fetch are stored before registration and polling, which run
        // in this order.
        accountCodes = status.Accounts;
        RegisterAccountForScope();
        await StartPollingAsync(forceRefresh, cancellationToken);
        await DrainEventsAsync(cancellationToken);
        logger?.LogInformation(Resources.Messages.MX(), configuration.AccountCode, configuration.BaseUrl);
    }

    public partial async Task ConnectMarketDataAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        if (IsDisposed)
        {
            await ConnectAsync(cancellationToken);
            return;
        }
        if (StreamsStarted)
        {
            await StopAsync(cancellationToken);
            return;
        }

        await connectLock.WaitAsync(cancellationToken);
        try
        {
            ThrowIfDisposed();
            // StreamsStarted is checked again because another caller may have set it while this
            // one waited for the lock.
            if (StreamsStarted)
            {
                await StopAsync(cancellationToken);
                return;
            }
            // ReconnectPending is taken from !IsDisposed and passed to WaitForReadyAsync as its
            // isRetry flag.
            ReconnectPending = !IsDisposed;
            await WaitForReadyAsync(cancellationToken, true, ReconnectPending);
            // This runs only if WaitForReadyAsync returns without throwing, so a failed check
            // leaves StreamsStarted false. The finally block releases the lock either way.
            StreamsStarted = true;
            await StopAsync(cancellationToken);
        }
        finally
        {
            connectLock.Release();
        }
    }
}
