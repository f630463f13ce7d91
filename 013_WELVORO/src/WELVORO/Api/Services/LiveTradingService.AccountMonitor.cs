/*
 * Keeps a live session's per-account monitoring state in step with the broker states and settings.
 * PruneStaleAccounts drops tracking entries for accounts that are no longer valid or no longer
 * have a broker instance. BuildVenueOptions and ValidateVenueOptions turn a stored account record
 * and its connection into checked connection options. ResolveProfileId and FindMatchingAccount
 * search sharedBrokerStates for an account, and TryMonitorAccount marks a found state as
 * monitored. Each instance's metadata is read under that instance's stateLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services
{
    public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
    {
        /// <summary>
        /// Each dictionary's keys are copied with ToArray before the loop, so entries can be
        /// removed while iterating.
        /// </summary>
        private static void PruneStaleAccounts(
            LiveSessionEntry svc,
            IReadOnlyCollection<long> validLiveAccountIds)
        {
            // The unauthorized-streak and owner-profile entries share a key and are removed
            // together once the account id is absent from validLiveAccountIds.
            foreach (var longKey in svc._monitoredBrokerUnauthorizedStreakLinkKeys.Keys.ToArray())
            {
                if (validLiveAccountIds.Contains(longKey))
                    continue;

                svc._monitoredBrokerUnauthorizedStreakLinkKeys.TryRemove(longKey, out _);
                svc._monitoredBrokerOwnerProfileIdByLongLinkKey.TryRemove(longKey, out _);
            }

            // Recovery flags and retry counts are pruned by whether a broker instance exists, not
            // by the valid-id list.
            foreach (var longKey in svc._monitoredBrokerTargetWaitRecoveryScheduled.Keys.ToArray())
            {
                if (!svc._monitoredBrokerInstances.ContainsKey(longKey))
                    svc._monitoredBrokerTargetWaitRecoveryScheduled.TryRemove(longKey, out _);
            }

            foreach (var longKey in svc._monitoredBrokerPendingAccounts.Keys.ToArray())
            {
                // A pending entry survives only if the id is valid and it also has an instance;
                // failing either check removes it.
                if (validLiveAccountIds.Contains(longKey) && svc._monitoredBrokerInstances.ContainsKey(longKey))
                    continue;

                svc._monitoredBrokerPendingAccounts.TryRemove(longKey, out _);
            }

            foreach (var longKey in svc._monitoredBrokerRetryAttempts.Keys.ToArray())
            {
                if (!svc._monitoredBrokerInstances.ContainsKey(longKey))
                    svc._monitoredBrokerRetryAttempts.TryRemove(longKey, out _);
            }
        }

        /// <summary>
        /// A non-blank requested workspace id wins and is returned trimmed; otherwise the profile
        /// comes from a broker state whose metadata has the same account key.
        /// </summary>
        private string? ResolveProfileId(string accountKey, string? requestedWorkspaceId)
        {
            if (!string.IsNullOrWhiteSpace(requestedWorkspaceId))
                return requestedWorkspaceId.Trim();

            var normalizedKey = LiveAccountKey.Normalize(accountKey);
            // A key that cannot be normalized cannot match any state, so the search is skipped.
            if (normalizedKey == null)
                return null;

            foreach (var instance in sharedBrokerStates.Values)
            {
                PositionAccountMetadata? metadata;
                lock (instance.stateLock)
                {
                    metadata = instance.PositionAccountMetadata;
                }

                if (metadata == null)
                    continue;

                // The first state in enumeration order whose key matches (ignoring case) and whose
                // ProfileId is not blank gives the result; states with a matching key but a blank
                // profile are passed over.
                if (string.Equals(metadata.AccountKey, normalizedKey, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(metadata.ProfileId))
                {
                    return metadata.ProfileId;
                }
            }

            return null;
        }

        private LiveVenueConnectionOptions BuildVenueOptions(
            MonitoredBrokerAccountsStore.MonitoredBrokerAccountRecord record,
            MonitoredIBConnection connection,
            bool isDemo)
        {
            // When no InteractiveBrokers section is configured, a fresh default configuration
            // supplies the base URL and tokens.
            var defaults = TradingConfiguration.InteractiveBrokers ?? new InteractiveBrokersApiConfiguration();
            var defaultBaseUrl = defaults.ResolveBaseUrl(isDemo);

            // The connection's URL counts as the default when it is blank, or when it equals the
            // default after surrounding spaces and all trailing slashes are trimmed from both.
            var useDefaults = string.IsNullOrWhiteSpace(connection.BaseUrl)
                || string.Equals(connection.BaseUrl.Trim().TrimEnd('/'), defaultBaseUrl.TrimEnd('/'), StringComparison.Ordinal);

            // Only the default path carries the configured AccessToken, SessionCookie and
            // CsrfToken; a custom URL gets a new configuration with just BaseUrl and
            // AllowInsecureTls set.
            var effective = useDefaults
                ? defaults
                : new InteractiveBrokersApiConfiguration
                {
                    BaseUrl = connection.BaseUrl.Trim(),
                    AllowInsecureTls = connection.AllowInsecureTls
                };

            var options = new LiveVenueConnectionOptions
            {
                ProviderId = record.BrokerId,
                ProfileId = record.AccountProfileId,
                AccountCode = record.AccountId,
                IsDemo = isDemo,
                ConnectionType = connection.ConnectionType,
                TwsHost = connection.TwsHost,
                TwsPort = connection.TwsPort,
                TwsClientId = connection.TwsClientId,
                TwsConnectTimeoutSeconds = connection.TwsConnectTimeoutSeconds,
                BaseUrl = effective.ResolveBaseUrl(isDemo),
                WebSocketUrl = effective.ResolveWebSocketUrl(isDemo),
                AccessToken = effective.AccessToken,
                SessionCookie = effective.SessionCookie,
                CsrfToken = effective.CsrfToken,
                AllowInsecureTls = connection.AllowInsecureTls,
                ConfirmPaperStopOrderDisclosure = connection.ConfirmPaperStopOrderDisclosure,
                ConfirmOrdersWithoutMarketData = connection.ConfirmOrdersWithoutMarketData,
                ResizeProtectionAfterOutsideTrade = connection.ResizeProtectionAfterOutsideTrade
            }.Normalize();

            // Without a GatewayAuthService the normalized options are returned unchanged; with
            // one, its result is used as long as it is not null.
            return GatewayAuthService?.ApplyPersistedAuth(options) ?? options;
        }

        /// <summary>
        /// The demo flag is checked against a different source for each broker: the WebSocket URL
        /// for the first id, the gateway's mode for the second, and the account id prefix for
        /// Interactive Brokers ids; any other broker passes unchecked.
        /// </summary>
        private void ValidateVenueOptions(
            MonitoredBrokerAccountsStore.MonitoredBrokerAccountRecord record,
            string brokerId,
            bool isDemo,
            LiveVenueConnectionOptions options)
        {
            if (brokerId == Resources.ProviderCatalog.lP())
            {
                // CqgVenueCredentials.IsDemoServer decides from the options' WebSocket URL whether
                // the server is a demo server, and a mismatch with isDemo throws.
                var serverIsDemo = CqgVenueCredentials.IsDemoServer(options.WebSocketUrl);
                if (isDemo != serverIsDemo)
                {
                    throw new InvalidOperationException(
                        $"{Resources.ProviderCatalog.dwF()}{record.AccountKey}{Resources.ProviderCatalog.dwG()}{(serverIsDemo ? Resources.ProviderCatalog.aAY() : Resources.ProviderCatalog.aAx())}{Resources.ProviderCatalog.dwf()}{(isDemo ? Resources.ProviderCatalog.aAY() : Resources.ProviderCatalog.aAx())}{Resources.ProviderCatalog.Bc()}");
                }

                return;
            }

            if (brokerId == Resources.ProviderCatalog.qo())
            {
                var gatewayIsDemo = IsGatewayInDemoMode();
                if (isDemo != gatewayIsDemo)
                {
                    throw new InvalidOperationException(
                        $"{Resources.ProviderCatalog.dwg()}{(gatewayIsDemo ? Resources.ProviderCatalog.aAY() : Resources.ProviderCatalog.aAx())}{Resources.ProviderCatalog.dwf()}{record.AccountKey}{Resources.ProviderCatalog.dwG()}{(isDemo ? Resources.ProviderCatalog.aAY() : Resources.ProviderCatalog.aAx())}{Resources.ProviderCatalog.Bc()}");
                }

                return;
            }

            if (!TradingVenueIds.IsInteractiveBrokers(brokerId))
                return;

            // The prefix test ignores case, and the two throws below reject a demo request for a
            // non-paper account and a live request for a paper account.
            var isPaperAccount = record.AccountId.StartsWith(Resources.ProviderCatalog.dJr(), StringComparison.OrdinalIgnoreCase);
            if (isDemo && !isPaperAccount)
                throw new InvalidOperationException(Resources.ProviderCatalog.dwH() + record.AccountId + Resources.ProviderCatalog.dwh());

            if (!isDemo && isPaperAccount)
                throw new InvalidOperationException(Resources.ProviderCatalog.dwI() + record.AccountId + Resources.ProviderCatalog.dwi());
        }

        /// <summary>
        /// Every check runs under the state's lock, so Monitored is set only if nothing changed
        /// since the checks passed.
        /// </summary>
        private bool TryMonitorAccount(PositionKey state, string accountKey, string? profileId)
        {
            lock (state.stateLock)
            {
                if (!IsAccountMonitoringEnabled(accountKey, profileId))
                    return false;

                if (state.isStopping
                    || state.PollCts.IsCancellationRequested
                    || state.isMarketDataOnly)
                {
                    return false;
                }

                // The dictionary must still map the state's Key to this exact object; a state that
                // has been replaced under the same key is refused.
                if (!sharedBrokerStates.TryGetValue(state.Key, out var current)
                    || !ReferenceEquals(current, state))
                {
                    return false;
                }

                state.Monitored = true;
                return true;
            }
        }

        /// <summary>
        /// States that are market-data-only, stopping or cancelled are skipped before their
        /// metadata is read.
        /// </summary>
        private PositionKey? FindMatchingAccount(string accountKey, string? profileId)
        {
            PositionKey? fallback = null;
            foreach (var instance in sharedBrokerStates.Values)
            {
                if (instance.isMarketDataOnly
                    || instance.isStopping
                    || instance.PollCts.IsCancellationRequested)
                {
                    continue;
                }

                PositionAccountMetadata? metadata;
                lock (instance.stateLock)
                {
                    metadata = instance.PositionAccountMetadata;
                }

                if (metadata == null)
                    continue;

                if (!MatchesAccount(metadata, accountKey, profileId))
                    continue;

                // With no profile requested, the first state that MatchesAccount accepts is
                // returned at once; with a profile, a state whose ProfileId equals it (ignoring
                // case) is returned at once.
                if (string.IsNullOrWhiteSpace(profileId)
                    || string.Equals(metadata.ProfileId, profileId, StringComparison.OrdinalIgnoreCase))
                {
                    return instance;
                }

                // A state that MatchesAccount accepts but whose ProfileId differs is kept only if
                // it is the first one seen. For example, with profile "B" and states holding "A"
                // then "B", the "B" state is returned; with only "A", the "A" state is returned.
                if (fallback == null)
                    fallback = instance;
            }

            return fallback;
        }
    }
}
