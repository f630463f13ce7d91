/*
 * Locates, reads, filters and migrates WELVORO's local development secrets JSON. Load first tries
 * the file under the local application data folder. When that file is absent, Load reads the
 * legacy .NET user-secrets location and writes its content to the first path, so later loads find
 * it there. Each read first tightens file permissions and is capped at MaximumBytes. All returned
 * JSON passes through NormalizeJson, which keeps only the allowed connection strings and drops
 * GalmeroCore keys. The optional path parameters replace the operating-system folders that
 * ConfiguredDirectory otherwise resolves.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WELVORO.Core.Security;

public static class LocalDevelopmentSecrets
{
    public const string EnvironmentVariableName = "WELVORO_LOAD_LOCAL_USER_SECRETS";
    public const string FileName = "local-development-secrets.json";
    public const string SettingName = "WELVORO local development secrets file";
    /// <summary>
    /// 64 * 1024 = 65,536 bytes, the read limit for both the current and the legacy file.
    /// </summary>
    public const int MaximumBytes = 64 * 1024;
    public const string LegacyDotNetUserSecretsId = "WELVORO.Api.LocalDevelopment";

    /// <summary>
    /// Only the exact value "1" requests loading, so null, empty, "true" or "yes" all return false.
    /// </summary>
    public static bool IsLoadRequested(string? environmentValue) =>
        string.Equals(environmentValue, "1", StringComparison.OrdinalIgnoreCase);

    public static string GetWelvoroLocalDataDirectory(string? localApplicationData = null) =>
        Path.Combine(
            ConfiguredDirectory(localApplicationData, Environment.SpecialFolder.LocalApplicationData),
            "WELVORO");

    public static string GetSecretsFilePath(string? localApplicationData = null) =>
        Path.Combine(GetWelvoroLocalDataDirectory(localApplicationData), FileName);

    /// <summary>
    /// Windows uses ApplicationData\Microsoft\UserSecrets, and other systems use the lower-case
    /// .microsoft/usersecrets folder under the user profile. Both paths end in the
    /// LegacyDotNetUserSecretsId folder and FileName.
    /// </summary>
    public static string GetLegacyDotNetUserSecretsPath(
        string? applicationData = null,
        string? userProfile = null)
    {
        if (OperatingSystem.IsWindows())
        {
            string configuredApplicationData = ConfiguredDirectory(
                applicationData,
                Environment.SpecialFolder.ApplicationData);
            return Path.Combine(
                configuredApplicationData,
                "Microsoft",
                "UserSecrets",
                LegacyDotNetUserSecretsId,
                FileName);
        }

        string configuredUserProfile = ConfiguredDirectory(
            userProfile,
            Environment.SpecialFolder.UserProfile);
        return Path.Combine(
            configuredUserProfile,
            ".microsoft",
            "usersecrets",
            LegacyDotNetUserSecretsId,
            FileName);
    }

    public static LoadResult Load(
        string? localApplicationData = null,
        string? applicationData = null,
        string? userProfile = null)
    {
        string welvoroPath = GetSecretsFilePath(localApplicationData);
        SensitivePathPermissions.RestrictFileIfExists(welvoroPath);
        string? welvoroRaw = OwnerOnlySecretFile.ReadUtf8IfExists(
            welvoroPath,
            SettingName,
            MaximumBytes);
        // A null read result sends Load on to the legacy location. Only when both reads return
        // null does Load throw.
        if (welvoroRaw is not null)
        {
            return new LoadResult(NormalizeJson(welvoroRaw), welvoroPath, MigratedFromLegacy: false);
        }

        string legacyPath = GetLegacyDotNetUserSecretsPath(applicationData, userProfile);
        SensitivePathPermissions.RestrictFileIfExists(legacyPath);
        string? legacyRaw = OwnerOnlySecretFile.ReadUtf8IfExists(
            legacyPath,
            "WELVORO .NET user-secrets file",
            MaximumBytes);
        if (legacyRaw is null)
        {
            throw new InvalidOperationException(
                $"{SettingName} was not found at {welvoroPath}, and no legacy .NET user-secrets file was found at {legacyPath}.");
        }

        // Normalization runs before the write, so the migrated file holds the filtered JSON rather
        // than the legacy text, and the legacy file is left in place. A parse failure or a write
        // failure surfaces as one InvalidOperationException that carries the original as its inner
        // exception.
        LoadResult result;
        try
        {
            string json = NormalizeJson(legacyRaw);
            WriteUtf8(welvoroPath, json);
            result = new LoadResult(json, welvoroPath, MigratedFromLegacy: true);
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException(
                $"Could not migrate the legacy WELVORO local development secrets from {legacyPath} to {welvoroPath}.",
                exception);
        }

        return result;
    }

    private static string NormalizeJson(string raw)
    {
        var options = new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };
        // A leading byte-order mark is trimmed, and comments and trailing commas are tolerated. A
        // top-level array, scalar or null fails the JsonObject cast and throws.
        JsonObject root = JsonNode.Parse(raw.TrimStart('\uFEFF'), documentOptions: options)
            as JsonObject
            ?? throw new InvalidDataException("WELVORO local development secrets must be one JSON object.");

        // ToArray takes a snapshot of the properties so that entries can be removed from root
        // during the loop. The "__" to ":" replacement is used only for matching, and kept keys
        // keep their original spelling. For example, ConnectionStrings__Ai becomes
        // ConnectionStrings:Ai, splits into [ConnectionStrings, Ai] and stays if its value is a
        // scalar. ConnectionStrings:Db is removed, and so is ConnectionStrings:Ai:Extra, whose
        // second part is "Ai:Extra".
        foreach (var (propertyName, value) in root.ToArray())
        {
            string normalizedName = propertyName.Replace("__", ":", StringComparison.Ordinal);
            string[] nameParts = normalizedName.Split(':', 2);
            bool connectionStringSetting = nameParts[0].Equals(
                "ConnectionStrings",
                StringComparison.OrdinalIgnoreCase);

            // A nested ConnectionStrings object is kept but pruned to Ai or AiConnectionString
            // entries with scalar values. A JSON null parses to no node, so it is not a JsonValue
            // and is removed as well. A ConnectionStrings key whose value is not an object falls
            // through and is removed below, because it has no second name part.
            if (normalizedName.Equals("ConnectionStrings", StringComparison.OrdinalIgnoreCase) &&
                value is JsonObject section)
            {
                foreach (var (sectionPropertyName, sectionValue) in section.ToArray())
                {
                    if (!IsAllowedConnectionStringName(sectionPropertyName) ||
                        sectionValue is not JsonValue)
                    {
                        section.Remove(sectionPropertyName);
                    }
                }

                continue;
            }

            // Every key under GalmeroCore is removed, nested or flat.
            if (nameParts[0].Equals("GalmeroCore", StringComparison.OrdinalIgnoreCase))
            {
                root.Remove(propertyName);
                continue;
            }

            // Keys outside ConnectionStrings and GalmeroCore pass through unchanged.
            if (!connectionStringSetting)
            {
                continue;
            }

            // Only keys whose first part is ConnectionStrings reach this test.
            if (nameParts.Length == 1 ||
                !IsAllowedConnectionStringName(nameParts[1]) ||
                value is not JsonValue)
            {
                root.Remove(propertyName);
            }
        }

        // The output is compact, so comments and formatting from the source file are not kept.
        return root.ToJsonString();
    }

    private static bool IsAllowedConnectionStringName(string name) =>
        name.Equals("Ai", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("AiConnectionString", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Writes a uniquely named temporary file beside the target and then moves it over the target,
    /// so the target is replaced in one step rather than rewritten in place. Empty or whitespace
    /// contents throw, but NormalizeJson output is at least "{}".
    /// </summary>
    internal static void WriteUtf8(string path, string contents)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(contents);
        SensitivePathPermissions.CreateDirectoryOwnerOnly(
            Path.GetDirectoryName(path)
            ?? throw new InvalidOperationException(
                "The parent directory could not be resolved for " + path + "."));
        string temporary = path + ".tmp." + Guid.NewGuid().ToString("N");

        try
        {
            // CreateNew fails rather than reuse an existing file with the temporary name.
            // WriteThrough and Flush(flushToDisk: true) push the bytes to storage before the move,
            // and the encoding writes no byte-order mark.
            using (FileStream stream = SensitivePathPermissions.CreateOwnerOnlyWriteFile(
                       temporary,
                       FileMode.CreateNew,
                       FileOptions.WriteThrough,
                       4096))
            using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
            {
                writer.Write(contents);
                writer.Flush();
                stream.Flush(flushToDisk: true);
            }

            // Permissions are applied to the temporary file before the move and again to the final
            // path after it.
            SensitivePathPermissions.RestrictFileIfExists(temporary);
            File.Move(temporary, path, overwrite: true);
            SensitivePathPermissions.RestrictFileIfExists(path);
        }
        catch
        {
            // On any failure the temporary file is deleted if it exists, and the original
            // exception is rethrown unchanged.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }

            throw;
        }
    }

    private static string ConfiguredDirectory(
        string? overridePath,
        Environment.SpecialFolder fallback)
    {
        // A non-blank override is trimmed and used. Otherwise the special folder is used, and a
        // blank result throws instead of producing a relative path.
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return overridePath.Trim();
        }

        string? value = Environment.GetFolderPath(fallback);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException(
                $"WELVORO could not resolve {fallback} to locate local development secrets.");
        }

        return value;
    }

    /// <summary>
    /// Json is the normalized text, and Path is the WELVORO file path in both branches, including
    /// after migration.
    /// </summary>
    public sealed record LoadResult(
        string Json,
        string Path,
        bool MigratedFromLegacy);
}
