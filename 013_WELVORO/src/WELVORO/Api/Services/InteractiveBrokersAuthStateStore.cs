/*
 * Keeps Interactive Brokers auth state on disk, one JSON file per account, alongside an in-memory
 * cache that uses the same keys. LoadAll rebuilds the cache from the directory, and WriteSnapshot
 * persists one state under a key. BuildKey derives that key from the base URL, account code and
 * demo flag.
 */
using System.Security.Cryptography;
using System.Text;
using WELVORO.Api.Serialization;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

public sealed partial class InteractiveBrokersAuthStateStore
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions;

    private static readonly System.Text.Json.JsonSerializerOptions JsonReadOptions;

    private readonly string _directory;
    private readonly ILogger<InteractiveBrokersAuthStateStore> _logger;

    private void LoadAll()
    {
        // Clearing first makes a file removed since the last load drop out of the cache.
        _cache.Clear();
        foreach (var file in Directory.EnumerateFiles(_directory, "*.json", SearchOption.TopDirectoryOnly))
        {
            try
            {
                // Sharing read, write and delete keeps this reader from blocking another handle
                // that replaces or deletes the file.
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                var state = WelvoroJsonSerializer.Deserialize<InteractiveBrokersPersistedAuthState>(reader.ReadToEnd(), JsonReadOptions);
                // Entries without an account code, session cookie or base URL are skipped without
                // a warning.
                if (state == null || string.IsNullOrWhiteSpace(state.AccountCode) || string.IsNullOrWhiteSpace(state.SessionCookie) || string.IsNullOrWhiteSpace(state.BaseUrl))
                    continue;

                _cache[BuildKey(state.BaseUrl, state.AccountCode, state.IsDemo)] = Clone(state);
            }
            catch (Exception ex)
            {
                // A corrupt or unreadable file is logged and skipped, so one bad snapshot does not
                // stop the others from loading.
                _logger.LogWarning(ex, "Could not load Interactive Brokers auth snapshot from {File}", file);
            }
        }
    }

    private void WriteSnapshot(InteractiveBrokersPersistedAuthState snapshot, string key)
    {
        string tempPath;
        var path = BuildPath(key);
        // The JSON goes to a uniquely named temp file that is then moved over the target, so the
        // target path never holds a half-written snapshot.
        tempPath = $"{path}.{Guid.NewGuid():N}.tmp";
        var json = WelvoroJsonSerializer.Serialize(snapshot, JsonOptions);
        using (var stream = FileStreams.OpenWrite(tempPath, FileMode.Create, FileOptions.None, 4096))
        using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            writer.Write(json);

        FileStreams.RestrictAccess(tempPath);
        File.Move(tempPath, path, overwrite: true);
        FileStreams.RestrictAccess(path);
    }

    private static string BuildKey(string baseUrl, string accountCode, bool isDemo)
    {
        var normalizedBaseUrl = NormalizeBaseUrl(baseUrl);
        var normalizedAccountCode = NormalizeAccountCode(accountCode);
        var hashInput = $"{normalizedBaseUrl}|{normalizedAccountCode}|{(isDemo ? "demo" : "live")}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hashInput))).ToLowerInvariant();
        // The readable prefix gives mode and account, and the first 12 hex digits of the SHA-256
        // over all three normalized parts keep different base URLs apart. For example, demo
        // account ABC12 yields "demo-abc12-" plus 12 hex digits.
        return $"{(isDemo ? "demo" : "live")}-{normalizedAccountCode.ToLowerInvariant()}-{hash[..12]}";
    }
}
