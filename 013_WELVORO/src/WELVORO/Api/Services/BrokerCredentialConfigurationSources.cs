/*
 * Finds an externally supplied API key id and secret for a broker credential slot in the raw
 * configuration providers, after screening out slots that don't apply. The newest-registered
 * provider holding the credential wins. The result is labelled by whether that provider's type is
 * the external one.
 */
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;
using Microsoft.Extensions.Configuration;

namespace WELVORO.Api.Services;

public static partial class BrokerCredentialConfigurationSources
{
  /// <summary>
  /// Returns the externally configured credentials for the (provider, profile) slot, or null when
  /// the slot does not apply or no matching configuration source is present.
  /// </summary>
  public static BrokerCredentialExternalOverride? ResolveOverride(
    IConfiguration configuration,
    WelvoroConfiguration bound,
    string provider,
    string profile)
  {
    (provider, profile) = BrokerCredentialService.ValidateIdentity(provider, profile);
    // Alpaca profiles containing a dot never get an override.
    if (provider == Resources.ProviderCatalog.AlpacaProviderId() && profile.Contains('.'))
    {
      return null;
    }

    if (provider == Resources.ProviderCatalog.BinanceProviderId())
    {
      if (bound.Binance is null)
      {
        return null;
      }

      // A Binance override applies only to the profile derived from the bound base URL with no
      // overrides; any other Binance profile gets null.
      if (BinanceApiConfiguration.ProfileFromBaseUrl(bound.Binance.ResolveBaseUrl(null, null)) != profile)
      {
        return null;
      }
    }

    if (configuration is not IConfigurationRoot root)
    {
      return null;
    }

    var state = new ResolveSearchState();
    var prefix = provider == Resources.ProviderCatalog.AlpacaProviderId()
      ? Resources.ProviderCatalog.AlpacaCredentialSectionPrefix()
      : Resources.ProviderCatalog.CredentialSectionPrefix();
    state.KeyIdPath = prefix + Resources.ProviderCatalog.KeyIdSuffix();
    state.SecretPath = prefix + Resources.ProviderCatalog.SecretSuffix();
    // Later-added configuration providers take precedence, so reversing puts the highest-priority
    // provider first.
    var providers = root.Providers.Reverse().ToArray();
    state.KeyIdProvider = providers.FirstOrDefault(state.HasKeyId);
    state.SecretProvider = providers.FirstOrDefault(state.HasSecret);
    var source = providers.FirstOrDefault(state.IsCredentialSource);
    if (source is null)
    {
      return null;
    }

    // Both values are read from the one chosen source, so a key id and secret never come from
    // different providers.
    source.TryGet(state.KeyIdPath, out var keyId);
    source.TryGet(state.SecretPath, out var secret);
    return new BrokerCredentialExternalOverride(
      keyId,
      secret,
      source.GetType().Name == Resources.ProviderCatalog.ExternalProviderTypeName()
        ? Resources.ProviderCatalog.ExternalSourceLabel()
        : Resources.ProviderCatalog.ConfigurationSourceLabel());
  }
}
