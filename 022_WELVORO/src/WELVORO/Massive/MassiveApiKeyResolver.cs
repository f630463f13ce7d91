/*
 * Looks up the API key in four places in a fixed order and returns the first non-blank one,
 * trimmed, with a label naming where it came from. Resolve throws when no key is found. GetSource
 * and ResolveKeyFingerprint go through TryResolve instead and get null on the expected failures.
 * The fingerprint is a SHA-256 hash, so keys can be compared without showing them.
 */
using WELVORO.Core.Configuration;
using Archive;
using System.Security.Cryptography;
using System.Text;

namespace WELVORO.Massive;

/// <summary>
/// Resolves the Massive REST credential from the protected environment variable, the
/// installed configuration, or the saved key files, and reports where it was found.
/// </summary>
public static class MassiveApiKeyResolver
{
    /// <summary>
    /// Throws InvalidOperationException when no source holds a key, and lets file-loading errors
    /// propagate.
    /// </summary>
    public static string Resolve(MassiveApiConfiguration configuration) => ResolveCredential(configuration).ApiKey;

    public static string GetSource(MassiveApiConfiguration configuration)
    {
        var source = TryResolve(configuration)?.Source;
        return source ?? Resources.Messages.CredentialNotConfigured();
    }

    internal static string? ResolveKeyFingerprint(MassiveApiConfiguration configuration)
    {
        var credential = TryResolve(configuration);
        return credential is null ? null : ComputeKeyFingerprint(credential.Value.ApiKey);
    }

    /// <summary>
    /// Yields 64 uppercase hex characters: the 32-byte SHA-256 digest of the key's UTF-8 bytes.
    /// </summary>
    internal static string ComputeKeyFingerprint(string apiKey)
    {
        var bytes = Encoding.UTF8.GetBytes(apiKey);
        try
        {
            return Convert.ToHexString(SHA256.HashData(bytes));
        }
        finally
        {
            // Clears the byte copy of the key even if hashing throws. The key string itself is
            // left as it is.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private static (string ApiKey, string Source)? TryResolve(MassiveApiConfiguration configuration)
    {
        // Only these four exception types become null. Any other exception still propagates to the
        // caller.
        try { return ResolveCredential(configuration); }
        catch (Exception e) when (
            e is InvalidOperationException
            or IOException
            or UnauthorizedAccessException
            or ArgumentException) { return null; }
    }

    private static (string ApiKey, string Source) ResolveCredential(
        MassiveApiConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        var environmentApiKey = Environment.GetEnvironmentVariable(
            Resources.Messages.ProtectedApiKeyEnvironmentVariable());

        // A variable that is unset or only whitespace falls through to the next source.
        if (!string.IsNullOrWhiteSpace(environmentApiKey))
        {
            return (environmentApiKey.Trim(), Resources.Messages.ProtectedEnvironmentSource());
        }

        if (!string.IsNullOrWhiteSpace(configuration.SavedRestApiKeyFilePath))
        {
            var legacy = CredentialsLoader.LoadFromFile(configuration.SavedRestApiKeyFilePath);
            // A file that loads nothing or a blank key falls through. The saved file is checked
            // before the key written in the configuration.
            if (!string.IsNullOrWhiteSpace(legacy?.ApiKey))
            {
                return (legacy.ApiKey.Trim(), Resources.Messages.OperatorSavedCredentialSource());
            }
        }

        if (!string.IsNullOrWhiteSpace(configuration.ApiKey))
        {
            return (configuration.ApiKey.Trim(), Resources.Messages.UnsafeInstalledCredentialSource());
        }

        if (!string.IsNullOrWhiteSpace(configuration.ApiKeyFilePath))
        {
            var local = CredentialsLoader.LoadFromFile(configuration.ApiKeyFilePath);
            if (!string.IsNullOrWhiteSpace(local?.ApiKey))
            {
                return (local.ApiKey.Trim(), Resources.Messages.OperatorSavedCredentialSource());
            }
        }

        throw new InvalidOperationException(
            Resources.Messages.MissingCredential());
    }
}
