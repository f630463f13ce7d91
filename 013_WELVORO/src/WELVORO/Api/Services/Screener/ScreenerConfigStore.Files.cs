/*
 * Stores screener configurations as indented JSON files, one per sanitized name, with enums as
 * strings. Loading uses a second option set that also skips comments and trailing commas, so
 * hand-edited files still parse. Save and Delete do their file changes under one lock, while Load
 * reads without it. Workspace import validates a configuration before saving it under the
 * workspace id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Api.Serialization;
using WELVORO.Screener.Models;

namespace WELVORO.Api.Services.Screener;

public sealed partial class ScreenerConfigStore
{
    private readonly object syncLock = new();

    public ScreenerConfigStore(string directoryPath, ILogger<ScreenerConfigStore>? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);
        _directoryPath = directoryPath;
        _logger = logger;
        _jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
        _jsonOptions.Converters.Add(new JsonStringEnumConverter());
        // The copy constructor carries over the web defaults, indentation and enum converter, and
        // only the lenient read settings are added.
        _loadJsonOptions = new JsonSerializerOptions(_jsonOptions)
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };
    }

    /// <summary>The file that holds the named configuration, or null when the name gives no usable file name.</summary>
    private string? ResolvePath(string? name)
    {
        var fileName = MakeSafeFileName(name);
        // An id that sanitizes to nothing gives null, which Save turns into an ArgumentException
        // and Load and Delete treat as "no file".
        return fileName.Length == 0 ? null : Path.Combine(_directoryPath, fileName + ConfigFileExtension);
    }

    public void Save(string id, ScreenerConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        var path = ResolvePath(id) ?? throw new ArgumentException("Screener id '" + id + "' does not give a valid file name.", nameof(id));
        lock (syncLock)
        {
            Directory.CreateDirectory(_directoryPath);
            File.WriteAllText(path, WelvoroJsonSerializer.Serialize(config, _jsonOptions));
        }
    }

    public ScreenerConfig? Load(string id)
    {
        var path = ResolvePath(id);
        // An unusable or unknown id gives null instead of throwing.
        if (path is null || !File.Exists(path)) return null;
        return WelvoroJsonSerializer.Deserialize<ScreenerConfig>(File.ReadAllText(path), _loadJsonOptions);
    }

    public void Delete(string id)
    {
        var path = ResolvePath(id);
        if (path is null) return;
        lock (syncLock) File.Delete(path);
    }

    /// <summary>
    /// Stores a workspace's screener under the workspace id. A missing workspace id or
    /// configuration fails without an error message; an invalid configuration fails with the
    /// validator's message.
    /// </summary>
    public bool TryImportWorkspaceScreener(string workspaceId, ScreenerConfig? config, out string id, out string? error)
    {
        // id is set before any check, so callers get the workspace id back even when the import
        // fails.
        id = workspaceId;
        error = null;
        if (string.IsNullOrWhiteSpace(workspaceId) || config is null) return false;
        error = ScreenerConfigValidator.Validate(config);
        if (error is not null) return false;
        Save(workspaceId, config);
        return true;
    }
}
