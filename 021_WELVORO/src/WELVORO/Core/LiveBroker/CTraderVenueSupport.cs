/*
 * Holds provider-id checks and connection defaults for the Open API venue and its local replica.
 * The id tests normalize first and count the replica as an Open API provider, so replica
 * connections share local historical data paths and symbol-property lookups with the Open API.
 * ApplyReplicaConnectionDefaults rebuilds options for the replica, filling blank credentials and
 * address from the constants here.
 */
using System;
using WELVORO.Core.Models;

namespace WELVORO.Core.LiveBroker;

public static class CTraderVenueSupport
{
    public const string ReplicaDefaultBaseUrl = "tcp://127.0.0.1:5035";
    public const string ReplicaCredentialProfileId = "ctrader-replica";
    public const string ReplicaClientId = "ctrader-replica-client";
    public const string ReplicaClientSecret = "ctrader-replica-secret";
    public const string ReplicaAccessToken = "ctrader-replica-access";
    public const string ReplicaRefreshToken = "ctrader-replica-refresh";

    /// <summary>
    /// True for either the Open API id or the replica id, compared without case. False whenever
    /// TryNormalize fails.
    /// </summary>
    public static bool IsOpenApiProvider(string? providerId) =>
        TradingVenueIds.TryNormalize(providerId, out string normalized) &&
        (string.Equals(
             normalized,
             ProviderIds.CTraderOpenApi,
             StringComparison.OrdinalIgnoreCase) ||
         string.Equals(
             normalized,
             ProviderIds.CTraderReplica,
             StringComparison.OrdinalIgnoreCase));

    public static bool IsReplica(string? providerId) =>
        TradingVenueIds.TryNormalize(providerId, out string normalized) &&
        string.Equals(
            normalized,
            ProviderIds.CTraderReplica,
            StringComparison.OrdinalIgnoreCase);

    public static bool UsesLocalHistoricalDataPaths(string? providerId) =>
        IsOpenApiProvider(providerId);

    /// <summary>
    /// Account ids of zero or below yield null. A positive id is appended to the fixed prefix, so
    /// 42 gives a name ending in "-42".
    /// </summary>
    public static string? ResolveHistoricalMarketFolder(long accountId) =>
        accountId <= 0
            ? null
            : $"ctrader-{accountId}";

    /// <summary>
    /// Null or blank input falls back to the default address. Any other value is only trimmed, not
    /// validated.
    /// </summary>
    public static string ResolveReplicaBaseUrl(string? baseUrl) =>
        string.IsNullOrWhiteSpace(baseUrl)
            ? ReplicaDefaultBaseUrl
            : baseUrl.Trim();

    public static LiveVenueConnectionOptions ApplyReplicaConnectionDefaults(
        LiveVenueConnectionOptions venue)
    {
        LiveVenueConnectionOptions normalized = venue.Normalize();
        // Builds a new object rather than changing the input. Profile and provider are forced to
        // the replica id, IsDemo is forced true and the credential cache account is cleared.
        // Account, extended hours and simulation settings carry over, and each blank credential
        // takes its replica default.
        return new LiveVenueConnectionOptions
        {
            ProfileId = ProviderIds.CTraderReplica,
            ProviderId = ProviderIds.CTraderReplica,
            AccountId = normalized.AccountId,
            CredentialCacheAccountId = null,
            AccountCode = normalized.AccountCode,
            IsDemo = true,
            ClientId = string.IsNullOrWhiteSpace(normalized.ClientId)
                ? ReplicaClientId
                : normalized.ClientId,
            ClientSecret = string.IsNullOrWhiteSpace(normalized.ClientSecret)
                ? ReplicaClientSecret
                : normalized.ClientSecret,
            AccessToken = string.IsNullOrWhiteSpace(normalized.AccessToken)
                ? ReplicaAccessToken
                : normalized.AccessToken,
            RefreshToken = string.IsNullOrWhiteSpace(normalized.RefreshToken)
                ? ReplicaRefreshToken
                : normalized.RefreshToken,
            BaseUrl = ResolveReplicaBaseUrl(normalized.BaseUrl),
            EnableExtendedHours = normalized.EnableExtendedHours,
            Simulation = normalized.Simulation
        };
    }

    public static string ResolveSymbolPropertiesMarket(string? providerId)
    {
        // Ids that fail normalization fall back to the Open API market.
        if (!TradingVenueIds.TryNormalize(providerId, out string normalized))
            return ProviderIds.CTraderOpenApi;
        // A matched id returns the constant's own spelling, since the comparison ignores case. The
        // replica shares the Open API market, and any other id is returned as normalized.
        if (string.Equals(
                normalized,
                ProviderIds.InteractiveBrokers,
                StringComparison.OrdinalIgnoreCase))
        {
            return ProviderIds.InteractiveBrokers;
        }
        if (string.Equals(
                normalized,
                ProviderIds.Tradovate,
                StringComparison.OrdinalIgnoreCase))
        {
            return ProviderIds.Tradovate;
        }
        if (string.Equals(
                normalized,
                ProviderIds.CTraderReplica,
                StringComparison.OrdinalIgnoreCase))
        {
            return ProviderIds.CTraderOpenApi;
        }
        return normalized;
    }
}
