/*
 * Saves and loads the loopback URL, bearer token and owning process id of the local API as a small
 * JSON file. Write reduces the URL to scheme, host and port, validates the token and hands the
 * JSON to OwnerOnlyAtomicFile. Read loads at most 4 KiB through OwnerOnlySecretFile, parses it and
 * applies the same URL and token checks. DeleteIfOwnedBy uses Read to remove the file only when
 * the stored process id matches the caller's. DefaultCustomerPath picks the location and prefers a
 * directory named by an environment variable.
 */
using System.Text.Json;

namespace WELVORO.Core.Security;

public static class LocalApiConnectionFile
{
    public const string FileName = "local-api.json";
    public const string EnvironmentVariableName = "WELVORO_API_CONNECTION_FILE";
    /// <summary>
    /// Read limit passed to ReadUtf8: 4 × 1024 = 4096 bytes.
    /// </summary>
    private const int MaximumBytes = 4 * 1024;

    public static string DefaultCustomerPath()
    {
        // A whitespace-only value falls through to the profile default; otherwise the trimmed
        // value is used as a directory, e.g. " /tmp/w " gives "/tmp/w/local-api.json".
        if (Environment.GetEnvironmentVariable(EnvironmentVariableName) is
            { } configured && !string.IsNullOrWhiteSpace(configured))
            return Path.Combine(configured.Trim(), FileName);
        var profile = Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrWhiteSpace(profile))
            throw new InvalidOperationException(
                "Local API connection directory is not configured.");
        // macOS nests under Library/Application Support; every other OS uses a WELVORO folder
        // directly in the profile.
        return OperatingSystem.IsMacOS()
            ? Path.Combine(profile, "Library", "Application Support", "WELVORO",
                FileName)
            : Path.Combine(profile, "WELVORO", FileName);
    }

    public static void Write(string path, LocalApiConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Round-tripping through a string applies Read's URL rules before anything is written.
        var url = NormalizeUrl(connection.Url.ToString());
        BearerTokenFile.Validate(connection.Token, "Local API token");
        var json = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["Url"] = url.GetLeftPart(UriPartial.Authority),
            ["Token"] = connection.Token,
            ["ProcessId"] = connection.ProcessId,
        });
        OwnerOnlyAtomicFile.WriteAllText(path, json);
    }

    public static LocalApiConnection Read(string path)
    {
        var json = OwnerOnlySecretFile.ReadUtf8(path, "Local API connection",
            MaximumBytes);
        // Only parsing and validation failures are wrapped; whatever ReadUtf8 throws propagates
        // unchanged.
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var url = root.GetProperty("Url").GetString();
            var token = root.GetProperty("Token").GetString();
            // A missing or non-Int32 ProcessId reads as 0.
            var processId = root.TryGetProperty("ProcessId", out var pid) &&
                            pid.TryGetInt32(out var parsed) ? parsed : 0;
            // A JSON null gives null here; a missing member throws KeyNotFoundException and a
            // non-string value throws InvalidOperationException, both caught below.
            if (url is null || token is null)
                throw new InvalidOperationException(
                    "Required local API member is missing.");
            BearerTokenFile.Validate(token, "Local API token");
            return new LocalApiConnection(NormalizeUrl(url), token, processId);
        }
        catch (Exception exception) when (exception is JsonException or
            KeyNotFoundException or InvalidOperationException)
        {
            throw new InvalidOperationException($"Local API connection '{path}' is invalid or unsafe. {exception.Message}",
                exception);
        }
    }

    public static void DeleteIfOwnedBy(string path, int processId)
    {
        try
        {
            if (!File.Exists(path))
                return;
            // Invalid or unreadable files are left in place, because those exceptions are
            // swallowed below.
            if (Read(path).ProcessId == processId)
                File.Delete(path);
        }
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
        }
    }

    private static Uri NormalizeUrl(string raw)
    {
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var parsed))
            throw new InvalidOperationException("Local API URL is invalid.");
        var loopback = parsed.Host == "localhost" || parsed.IsLoopback;
        if (!(loopback && parsed.Scheme == Uri.UriSchemeHttp))
            throw new InvalidOperationException(
                "Local API URL must be loopback HTTP because the WELVORO listener is loopback-only.");
        if (string.IsNullOrEmpty(parsed.UserInfo) == false)
            throw new InvalidOperationException(
                "Local API URL must not contain credentials.");
        if (string.IsNullOrEmpty(parsed.Query) == false || string.IsNullOrEmpty(
                parsed.Fragment) == false)
            throw new InvalidOperationException(
                "Local API URL must not include query or fragment.");
        var path = parsed.AbsolutePath;
        if (!(path is null || path.Length == 0 || path == "/"))
            throw new InvalidOperationException(
                "Local API URL must not include a path.");
        return new Uri(parsed.GetLeftPart(UriPartial.Authority));
    }
}
