using System.Globalization;
using System.Text.Json;
using WELVORO.Algorithms;
using WELVORO.Engine;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// Creates algorithms by name from the plug-in loader's catalog and gives them the request's
/// parameters (public settable properties, matched by name ignoring case). A pin fixes the catalog
/// and the plug-in payloads for the calls made inside it.
/// </summary>
public sealed partial class AlgorithmFactory
{
    private static readonly AsyncLocal<CatalogState?> pinnedCatalog = new();

    public AlgorithmFactory(PluginAlgorithmLoader? pluginLoader, ILogger<AlgorithmFactory> logger)
    {
        this.pluginLoader = pluginLoader;
        this.logger = logger;
    }

    /// <summary>The payloads of the pinned catalog, or null outside a pin.</summary>
    public static IReadOnlyList<LoadedPluginSourcePayload>? CurrentPluginPayloads => pinnedCatalog.Value?.Snapshot.Payloads;

    /// <summary>The pinned payloads' hashes by plug-in name.</summary>
    public static Dictionary<string, string> SnapshotRequiredPluginPayloads() =>
        (CurrentPluginPayloads ?? []).ToDictionary(payload => payload.PluginName, payload => payload.Hash, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Pins the loader's current catalog, with the payloads of the plug-ins whose hashes the caller
    /// requires, until the returned scope is disposed.
    /// </summary>
    public IDisposable PinPluginPayloads(IReadOnlyDictionary<string, string>? requiredHashes)
    {
        var registrations = pluginLoader?.CreateAlgorithmCandidates() ?? [];
        var payloads = pluginLoader is null || requiredHashes is null
            ? new List<LoadedPluginSourcePayload>()
            : pluginLoader.GetPlugins()
                .Where(plugin => requiredHashes.TryGetValue(plugin.Name, out var hash) && string.Equals(hash, plugin.Hash, StringComparison.Ordinal))
                .Select(plugin => new LoadedPluginSourcePayload { PluginName = plugin.Name, Hash = plugin.Hash ?? string.Empty, SourcePath = plugin.SourceDllPath ?? string.Empty })
                .ToList();
        var previous = pinnedCatalog.Value;
        pinnedCatalog.Value = new CatalogState(pluginLoader, new CatalogSnapshot(registrations, payloads));
        return new PinScope(() => pinnedCatalog.Value = previous);
    }

    /// <summary>
    /// The named algorithm with the given parameters; null when no plug-in holds it. The folder,
    /// when given, is the plug-in that must hold it.
    /// </summary>
    public AlgorithmBase? Create(string algorithmName, IReadOnlyDictionary<string, object?>? parameters, string? folder)
    {
        var entry = ResolveEntry(algorithmName, folder ?? string.Empty);
        if (entry is null)
            return null;
        var algorithm = pluginLoader!.CreateAlgorithm(entry.Name, entry.PluginId);
        if (algorithm is null)
            return null;
        ApplyParameters(algorithm, parameters);
        return algorithm;
    }

    /// <summary>Sets each named value on the algorithm's public settable property of that name.</summary>
    internal static void ApplyParameters(AlgorithmBase algorithm, IReadOnlyDictionary<string, object?>? parameters)
    {
        foreach (var (name, value) in parameters ?? new Dictionary<string, object?>())
        {
            var property = algorithm.GetType().GetProperties()
                .FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase) && candidate.SetMethod is { IsPublic: true });
            if (property is null || value is null)
                continue;
            property.SetValue(algorithm, ConvertParameter(value, property.PropertyType));
        }
    }

    internal static object? ConvertParameter(object value, Type type)
    {
        var text = value is JsonElement element
            ? element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText()
            : Convert.ToString(value, CultureInfo.InvariantCulture);
        return type.IsEnum
            ? Enum.Parse(type, text!, true)
            : Convert.ChangeType(text, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
    }

    private sealed record CatalogSnapshot(IReadOnlyList<AlgorithmCandidate> Registrations, IReadOnlyList<LoadedPluginSourcePayload> Payloads);

    private sealed record CatalogState(PluginAlgorithmLoader? Loader, CatalogSnapshot Snapshot);

    private sealed class PinScope(Action release) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                release();
        }
    }

    /// <summary>A catalog algorithm and the algorithm its plug-in object carries.</summary>
    private sealed record AlgorithmEntry(AlgorithmCandidate Registration, IAlgorithm? Algorithm)
    {
        public string Name => Registration.Name;

        public string PluginId => Registration.PluginId;
    }
}

/// <summary>One algorithm of a loaded plug-in: its name, the plug-in and a new instance of it.</summary>
public sealed record AlgorithmCandidate(string Name, string PluginId, object Plugin);

public sealed partial class PluginAlgorithmLoader
{
    /// <summary>The loaded plug-ins' algorithms, each with a new instance.</summary>
    internal IReadOnlyList<AlgorithmCandidate> CreateAlgorithmCandidates() =>
        EnumerateAlgorithmCandidates()
            .Select(candidate => new AlgorithmCandidate(candidate.Name, candidate.Folder, Activator.CreateInstance(candidate.Type)!))
            .ToList();
}
