/*
 * Picks the Rithmic server URI, system name, user, password and order-exchange map by precedence:
 * explicit arguments, then the credential store, then the user and password files named in
 * configuration, then plain configuration values, then defaults. Passwords from anything but the
 * explicit arguments are used only when no explicit URI is given or it points at the same endpoint
 * as the lower-priority URI.
 */
using WELVORO.Core.Security;

namespace WELVORO.Core.Configuration;

public static class RithmicCredentialResolver
{
  /// <summary>
  /// Upper bound on bytes read from each user or password file, passed to
  /// OwnerOnlySecretFile.ReadUtf8.
  /// </summary>
  private const int CredentialFileMaxBytes = 4096;

  public static RithmicResolvedCredentials Resolve(
    RithmicApiConfiguration configuration,
    string dataFolder,
    string? uri = null,
    string? systemName = null,
    string? user = null,
    string? password = null)
  {
    ArgumentNullException.ThrowIfNull(configuration);
    RithmicStoredCredentials? storedCredentials = RithmicCredentialStore.Load(
      configuration.ResolveCredentialStorePath(dataFolder));
    // These two calls read the files named by the settings, so they hold trimmed file contents,
    // not paths; a blank setting gives null.
    string? credentialFile = NormalizeValue(configuration.UserFilePath, nameof(configuration.UserFilePath));
    string? passwordFile = NormalizeValue(configuration.PasswordFilePath, nameof(configuration.PasswordFilePath));
    string? explicitUri = NormalizeValue(uri);
    bool configuredPasswordIsTrusted = IsTrustedPasswordSource(
      explicitUri,
      NormalizeValue(storedCredentials?.Uri) ?? NormalizeValue(configuration.Uri) ?? RithmicApiConfiguration.DefaultUri);

    (RithmicCredentialSource Source, string? User, string? Password)[] userSources =
    [
      (RithmicCredentialSource.Explicit, NormalizeValue(user), NormalizeSecret(password)),
      (
        RithmicCredentialSource.Store,
        NormalizeValue(storedCredentials?.User),
        configuredPasswordIsTrusted ? NormalizeSecret(storedCredentials?.Password) : null),
      (
        RithmicCredentialSource.SecretFiles,
        NormalizeValue(credentialFile),
        configuredPasswordIsTrusted ? NormalizeSecret(passwordFile) : null),
      (
        RithmicCredentialSource.Configuration,
        NormalizeValue(configuration.User),
        configuredPasswordIsTrusted ? NormalizeSecret(configuration.Password) : null)
    ];

    string? resolvedUri = NormalizeValue(uri) ?? NormalizeValue(storedCredentials?.Uri) ?? NormalizeValue(configuration.Uri) ?? RithmicApiConfiguration.DefaultUri;
    configuration.ValidateServerUri(resolvedUri);

    string? resolvedSystem = NormalizeValue(systemName)
      ?? NormalizeValue(storedCredentials?.SystemName)
      ?? NormalizeValue(configuration.SystemName)
      ?? RithmicApiConfiguration.DefaultSystemName;

    string? resolvedUser = null;
    string? resolvedPassword = null;
    RithmicCredentialSource resolvedUserSource = RithmicCredentialSource.None;
    RithmicCredentialSource resolvedPasswordSource = RithmicCredentialSource.None;

    foreach ((
        RithmicCredentialSource Source,
        string? User,
        string? Password) source in userSources)
    {
      // The first source with a non-null user wins, so an explicit user beats a stored one even
      // when only the stored one has a password.
      if (source.User != null)
      {
        resolvedUser = source.User;
        resolvedUserSource = source.Source;
        break;
      }
    }

    foreach ((
        RithmicCredentialSource Source,
        string? User,
        string? Password) source in userSources)
    {
      if (source.Password == null)
        continue;

      // A password is skipped when its source names a different user, compared ordinally; e.g.
      // explicit user alice without a password and stored user bob with password p: p is skipped
      // and the file or configuration password is tried next.
      if (source.User != null
        && resolvedUser != null
        && !string.Equals(source.User, resolvedUser, StringComparison.Ordinal))
        continue;

      resolvedPassword = source.Password;
      resolvedPasswordSource = source.Source;
      break;
    }

    // The stored map replaces the configured one whole, with no merging; the copy is
    // case-insensitive, so keys differing only in case make the Dictionary constructor throw.
    Dictionary<string, string> resolvedOrderExchangeMap =
      storedCredentials?.OrderExchangeMap ?? configuration.OrderExchangeMap;

    return new RithmicResolvedCredentials
    {
      Uri = resolvedUri,
      SystemName = resolvedSystem,
      User = resolvedUser,
      Password = resolvedPassword,
      OrderExchangeMap = new Dictionary<string, string>(resolvedOrderExchangeMap, StringComparer.OrdinalIgnoreCase),
      UserSource = resolvedUserSource,
      PasswordSource = resolvedPasswordSource
    };
  }

  private static string? NormalizeValue(string? value, string settingName)
  {
    if (string.IsNullOrWhiteSpace(value))
      return null;

    return OwnerOnlySecretFile.ReadUtf8(value, settingName, CredentialFileMaxBytes).Trim();
  }

  private static string? NormalizeValue(string? value) =>
    string.IsNullOrWhiteSpace(value) ? null : value.Trim();

  /// <summary>
  /// Unlike other values, secrets are not trimmed; only null or empty count as missing, so a
  /// whitespace-only password is kept.
  /// </summary>
  private static string? NormalizeSecret(string? value) =>
    string.IsNullOrEmpty(value) ? null : value;

  /// <summary>
  /// A relative or unparsable explicit URI matches only by case-insensitive text equality.
  /// </summary>
  private static bool IsTrustedPasswordSource(string? explicitUri, string endpointFromLowerTrustSource)
  {
    if (explicitUri == null)
      return true;
    if (!Uri.TryCreate(explicitUri, UriKind.Absolute, out Uri? explicitEndpoint))
      return string.Equals(explicitUri, endpointFromLowerTrustSource, StringComparison.OrdinalIgnoreCase);
    if (!Uri.TryCreate(endpointFromLowerTrustSource, UriKind.Absolute, out Uri? trustedEndpoint))
      return false;

    return Uri.Compare(
      explicitEndpoint,
      trustedEndpoint,
      UriComponents.Scheme | UriComponents.Host | UriComponents.Path | UriComponents.StrongPort,
      UriFormat.SafeUnescaped,
      StringComparison.OrdinalIgnoreCase) == 0;
  }
}
