/*
 * Builds the cTrader client configuration from live venue options. It normalizes them and applies
 * replica defaults for replica providers, and it throws for providers that are neither replica nor
 * Open API. For replica providers, the base URL and credential profile come from replica-specific
 * sources and no credential cache account is set.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Configuration;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class CTraderLiveBrokerClientFactory : ILiveBrokerClientFactory
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly Func<CTraderConfiguration, ILogger<CTraderClient>, CTraderClient> _clientFactory;
    private readonly CTraderConnectionRegistry _connectionRegistry;

    internal static CTraderConfiguration BuildConfiguration(LiveVenueConnectionOptions source)
    {
        // A null source is treated as default options before normalizing.
        var normalized = (source ?? new LiveVenueConnectionOptions()).Normalize();
        if (CTraderVenueSupport.IsReplica(normalized.ProviderId))
        {
            normalized = CTraderVenueSupport.ApplyReplicaConnectionDefaults(normalized);
        }
        else if (!CTraderVenueSupport.IsOpenApiProvider(normalized.ProviderId))
        {
            throw new InvalidOperationException($"cTrader live client does not support provider '{normalized.ProviderId}'.");
        }

        var baseUrl = CTraderVenueSupport.IsReplica(normalized.ProviderId)
            ? CTraderVenueSupport.ResolveReplicaBaseUrl(normalized.BaseUrl)
            : normalized.BaseUrl;

        return new CTraderConfiguration
        {
            CredentialProfileId = CTraderVenueSupport.IsReplica(normalized.ProviderId)
                ? Resources.ProviderCatalog.ReplicaCredentialProfileId()
                : LiveVenueCredentialIdentity.ResolveCTraderCredentialProfileId(normalized),
            CredentialCacheAccountId = CTraderVenueSupport.IsReplica(normalized.ProviderId)
                ? null
                : normalized.CredentialCacheAccountId,
            ClientId = normalized.ClientId ?? string.Empty,
            ClientSecret = normalized.ClientSecret ?? string.Empty,
            AccessToken = normalized.AccessToken ?? string.Empty,
            RefreshToken = normalized.RefreshToken ?? string.Empty,
            AccountId = normalized.AccountId,
            IsDemo = normalized.IsDemo,
            Host = ResolveHost(baseUrl),
            Port = ResolvePort(baseUrl)
        };
    }
}
