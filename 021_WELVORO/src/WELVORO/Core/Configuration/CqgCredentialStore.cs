/*
 * Reads and writes saved CQG login state as camelCase JSON in an owner-only file. A missing file
 * loads as null, while a JSON null or malformed content throws InvalidOperationException. Save
 * stamps the update time and writes atomically under a lock.
 */
using System.Text.Json;
using WELVORO.Core.Security;

namespace WELVORO.Core.Configuration;

/// <summary>
/// Owner-protected persistent CQG login state.
/// </summary>
public static class CqgCredentialStore
{
    /// <summary>
    /// Reads larger than this many bytes are refused by the reader.
    /// </summary>
    private const int MaxStoreBytes = 65_536;

    private const string StoreName = "CQG credential store";

    /// <summary>
    /// Null properties are left out of the saved JSON rather than written as null.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    /// <summary>
    /// Serializes saves within this process only; Load takes no lock.
    /// </summary>
    private static readonly object Gate = new();

    public static CqgStoredCredentials? Load(string path)
    {
        string? text = OwnerOnlySecretFile.ReadUtf8IfExists(Path.GetFullPath(path), StoreName, MaxStoreBytes);
        if (text is null) return null;

        try
        {
            return JsonSerializer.Deserialize<CqgStoredCredentials>(text, SerializerOptions)
                ?? throw new InvalidOperationException("The CQG credential store " + path + " is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException(
                "The CQG credential store " + path + " is not valid JSON. Remove or repair the same-user-protected file then run login again.",
                exception);
        }
    }

    public static void Save(string path, CqgStoredCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        // The with expression copies the record, so the caller's instance keeps its old
        // UpdatedAtUtc.
        string json = JsonSerializer.Serialize(credentials with { UpdatedAtUtc = DateTime.UtcNow }, SerializerOptions);
        lock (Gate)
            OwnerOnlyAtomicFile.WriteAllText(path, json);
    }
}
