/*
 * Reads and writes Rithmic connection settings as camel-cased JSON in a credentials file. Load
 * resolves the full path and reads the file through OwnerOnlySecretFile with a size cap. A null
 * read result becomes a null return, while unparseable JSON or a JSON null becomes an
 * InvalidOperationException. Save stamps a copy of the record with the current UTC time,
 * serializes it with the same options, and writes it through OwnerOnlyAtomicFile under a
 * process-wide lock.
 */
using System.Text.Json;
using WELVORO.Core.Security;

namespace WELVORO.Core.Configuration;

/// <summary>
/// Non-secret Rithmic connection settings and local credential material
/// persisted by the trading application.
/// </summary>
public sealed record RithmicStoredCredentials
{
    /// <summary>Rithmic server URI.</summary>
    public string? Uri { get; init; }

    /// <summary>Rithmic environment/system name.</summary>
    public string? SystemName { get; init; }

    /// <summary>Rithmic user name.</summary>
    public string? User { get; init; }

    /// <summary>Stored password material.</summary>
    public string? Password { get; init; }

    /// <summary>
    /// Optional Rithmic order exchange overrides keyed by symbol root.
    /// </summary>
    public Dictionary<string, string>? OrderExchangeMap { get; init; }

    /// <summary>Last UTC timestamp when this file was written.</summary>
    public DateTime? UpdatedAtUtc { get; init; }

    /// <summary>
    /// Lists only User, SystemName and Uri, so Password and OrderExchangeMap never show up when the
    /// record is logged or formatted.
    /// </summary>
    public override string ToString() =>
        $"RithmicStoredCredentials {{ User = {User}, SystemName = {SystemName}, Uri = {Uri} }}";
}

public static class RithmicCredentialStore
{
    /// <summary>
    /// Upper bound in bytes (64 KiB) passed to the reader on each Load.
    /// </summary>
    private const int MaxCredentialBytes = 65_536;
    private const string ReadContext = "Rithmic credential store";

    /// <summary>
    /// Shared by Load and Save so property names round-trip. Null properties are left out of the
    /// written JSON and come back as null when read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    private static readonly object WriteSync = new();

    public static RithmicStoredCredentials? Load(string path)
    {
        var normalizedPath = Path.GetFullPath(path);
        var json = OwnerOnlySecretFile.ReadUtf8IfExists(
            normalizedPath,
            ReadContext,
            MaxCredentialBytes);
        // A null read result is reported as "no stored credentials" rather than as an error.
        if (json is null)
            return null;

        try
        {
            // A JSON literal null deserializes to null and is turned into an error here, so
            // callers only get null when the read itself returned nothing.
            return JsonSerializer.Deserialize<RithmicStoredCredentials>(json, JsonSerializerOptions)
                   ?? throw new InvalidOperationException(
                       $"Rithmic credential store '{path}' did not contain a credentials object.");
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException(
                $"Rithmic credential store '{path}' could not be read as JSON.", exception);
        }
    }

    public static void Save(string path, RithmicStoredCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);

        // The with-expression builds a new record, so the caller's instance keeps its original
        // UpdatedAtUtc.
        var persisted = credentials with { UpdatedAtUtc = DateTime.UtcNow };
        var json = JsonSerializer.Serialize(persisted, JsonSerializerOptions);

        // Serializes concurrent Save calls within this process. Load takes no lock, and other
        // processes are not coordinated.
        lock (WriteSync)
        {
            OwnerOnlyAtomicFile.WriteAllText(path, json);
        }
    }
}
