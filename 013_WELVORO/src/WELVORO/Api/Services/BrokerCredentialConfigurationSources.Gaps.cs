using Microsoft.Extensions.Configuration;

namespace WELVORO.Api.Services;

public static partial class BrokerCredentialConfigurationSources
{
  /// <summary>
  /// The search of the configuration providers for one credential slot: the key id and secret
  /// paths, and the newest provider that holds each.
  /// </summary>
  private sealed class ResolveSearchState
  {
    public string KeyIdPath { get; set; } = string.Empty;
    public string SecretPath { get; set; } = string.Empty;
    public IConfigurationProvider? KeyIdProvider { get; set; }
    public IConfigurationProvider? SecretProvider { get; set; }

    public bool HasKeyId(IConfigurationProvider provider) =>
      provider.TryGet(KeyIdPath, out var value) && !string.IsNullOrWhiteSpace(value);

    public bool HasSecret(IConfigurationProvider provider) =>
      provider.TryGet(SecretPath, out var value) && !string.IsNullOrWhiteSpace(value);

    /// <summary>The source is the provider that wins both lookups, so key id and secret come from one place.</summary>
    public bool IsCredentialSource(IConfigurationProvider provider) =>
      ReferenceEquals(provider, KeyIdProvider) && ReferenceEquals(provider, SecretProvider);
  }
}
