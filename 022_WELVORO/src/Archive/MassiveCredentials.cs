/*
 * Resolves the FlatFiles S3 key pair by choosing, separately for the ID and the secret, the first
 * non-blank value from configuration, two environment variables, an optional owner-only file and
 * then shared credentials. If either value is still missing, Load throws. All candidates are
 * evaluated before one is picked, so a configured file is read even when an earlier source already
 * supplies the value.
 */
using System.Linq;
using System.Collections.Concurrent;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;

namespace Archive;

internal sealed record AccessCredentials(
    string AccessKeyId,
    string SecretAccessKey);

internal static class CredentialLoader
{
    /// <summary>
    /// Size cap in bytes (16 KiB) passed to the secret file reader for each credential file.
    /// </summary>
    private const int MaxSecretFileBytes = 16 * 1024;

    /// <summary>
    /// Resolves Massive FlatFiles S3 credentials.
    /// Precedence is module configuration, provider environment variables, aliases,
    /// secure file reference, then shared credentials.
    /// </summary>
    public static AccessCredentials Load(
        MassiveApiConfiguration configuration,
        StorageCredentials? sharedFileCredentials,
        Func<string, string?> environmentVariableReader)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(environmentVariableReader);

        var accessKeyId = FirstConfigured(
            configuration.FlatFilesAccessKeyId,
            environmentVariableReader("FLATFILES_ACCESS_KEY_ID"),
            environmentVariableReader("POLYGON_S3_ACCESS_KEY_ID"),
            ReadOptionalFile(configuration.FlatFilesAccessKeyIdFilePath, "Massive FlatFiles Access Key ID file"),
            sharedFileCredentials?.FlatFilesAccessKeyId);

        // The secret is resolved independently of the ID, so the two halves may come from
        // different sources, e.g. the ID from configuration and the secret from the environment.
        var secretAccessKey = FirstConfigured(
            configuration.FlatFilesSecretAccessKey,
            environmentVariableReader("FLATFILES_SECRET_ACCESS_KEY"),
            environmentVariableReader("POLYGON_S3_SECRET_ACCESS_KEY"),
            ReadOptionalFile(configuration.FlatFilesSecretAccessKeyFilePath, "Massive FlatFiles Secret Access Key file"),
            sharedFileCredentials?.FlatFilesSecretAccessKey);

        if (string.IsNullOrWhiteSpace(accessKeyId) || string.IsNullOrWhiteSpace(secretAccessKey))
            throw new InvalidOperationException(
                "Massive FlatFiles credentials are missing. Configure the module credential references, configure Polygon FLATFILES_ACCESS_KEY_ID and FLATFILES_SECRET_ACCESS_KEY, or create shared FlatFiles credentials.");

        // Trimming here covers configuration, environment and shared values; file values are
        // already trimmed.
        return new AccessCredentials(accessKeyId.Trim(), secretAccessKey.Trim());
    }

    private static string? ReadOptionalFile(string? path, string settingName) =>
        string.IsNullOrWhiteSpace(path)
            ? null
            : OwnerOnlySecretFile.ReadUtf8(path, settingName, MaxSecretFileBytes).Trim();

    /// <summary>
    /// Whitespace-only entries are skipped like nulls; returns null when no entry qualifies.
    /// </summary>
    private static string? FirstConfigured(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
}
