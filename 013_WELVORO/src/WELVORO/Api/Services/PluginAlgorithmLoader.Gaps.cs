using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using App.Conversion;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Indicators;

namespace WELVORO.Api.Services;

public sealed partial class PluginAlgorithmLoader
{
    private readonly object syncRoot = new();
    private readonly ConcurrentDictionary<string, LoadedPlugin> plugins = new(StringComparer.OrdinalIgnoreCase);
    private readonly KeyedLockPool transactionLocks = new(1, StringComparer.Ordinal);

    /// <summary>The folders searched for plugin manifests, in priority order.</summary>
    public IReadOnlyList<string> WatchedFolders => watchedFolders;

    /// <summary>The folder uploads are published to.</summary>
    public string PrimaryPluginsFolder => primaryPluginsFolder;

    /// <summary>The folder loaded plugins are staged in.</summary>
    public string ShadowCopyRoot => shadowCopyRoot;

    public IEnumerable<LoadedPluginInfo> GetPlugins() =>
        plugins.Values.OrderBy(plugin => plugin.Name, StringComparer.OrdinalIgnoreCase).Select(plugin => new LoadedPluginInfo
        {
            Name = plugin.Name,
            SourceDllPath = plugin.SourceDllPath,
            ManifestPath = plugin.ManifestPath,
            Hash = plugin.Hash,
            RuntimePayloadHash = plugin.RuntimePayloadHash,
            AlgorithmNames = plugin.Algorithms.Select(algorithm => algorithm.Name!).ToList(),
            IndicatorTypes = plugin.IndicatorCatalog.Select(indicator => indicator.Name).ToList(),
            LoadedAt = plugin.LoadedAt,
            Modules = plugin.DebugModules.ToList()
        });

    /// <summary>The entry assembly's hash of a loaded plugin, or null when none of that name is loaded.</summary>
    public string? GetPluginHash(string name) => plugins.TryGetValue(name, out var plugin) ? plugin.Hash : null;

    public string? GetPluginRuntimePayloadHash(string name) =>
        plugins.TryGetValue(name, out var plugin) ? plugin.RuntimePayloadHash : null;

    /// <summary>The algorithms of every loaded plugin, with the plugin as their folder.</summary>
    internal IReadOnlyList<AlgorithmInfo> GetAlgorithms() =>
        plugins.Values.SelectMany(plugin => plugin.Algorithms).ToList();

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        foreach (var plugin in plugins.Values)
            plugin.Context.Unload();
        plugins.Clear();
    }

    private IEnumerable<(string Name, string Folder, Type Type)> EnumerateAlgorithmCandidates() =>
        plugins.Values.SelectMany(plugin => plugin.AlgorithmTypes
            .Select(type => (Info: plugin.Algorithms.FirstOrDefault(info => info.TypeName == type.FullName), Type: type))
            .Where(candidate => candidate.Info is not null)
            .Select(candidate => (candidate.Info!.Name!, plugin.Name, candidate.Type)));

    /// <summary>
    /// Loads an uploaded zip package: it is unpacked into a folder of its name under the primary
    /// plugins folder and loaded through the manifest it holds, whose entry assembly defaults to
    /// the name's DLL. Failures come back as a result, as for a single-file upload.
    /// </summary>
    public PluginLoadResult LoadPluginPackage(string pluginName, Stream packageStream)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginName);
        ArgumentNullException.ThrowIfNull(packageStream);
        ValidatePluginName(pluginName);

        using var transactionHandle = transactionLocks.AcquireAsync(
            pluginName.ToUpperInvariant()).AsTask().GetAwaiter().GetResult();
        string targetFolder = Path.Combine(primaryPluginsFolder, pluginName);
        try
        {
            // Entries that would land outside the target folder make the extraction throw.
            using (var archive = new ZipArchive(packageStream, ZipArchiveMode.Read, leaveOpen: true))
                archive.ExtractToDirectory(Directory.CreateDirectory(targetFolder).FullName, overwriteFiles: true);

            string manifestPath = Path.Combine(targetFolder, pluginName + ManifestSuffix);
            var manifest = JsonSerializer.Deserialize<PluginDiscoveryManifestDocument>(
                File.ReadAllText(manifestPath), PluginDiscoveryManifestOptions);
            string entryAssembly = string.IsNullOrWhiteSpace(manifest?.EntryAssembly) ? pluginName + ".dll" : manifest.EntryAssembly;
            lock (syncRoot)
            {
                return LoadFromAssemblyPath(new ChartRequest
                {
                    PluginId = pluginName,
                    AssemblyPath = Path.GetFullPath(Path.Combine(targetFolder, entryAssembly)),
                    ManifestPath = manifestPath,
                    RootPriority = ReadRootPriority(manifestPath)
                });
            }
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Failed to load plugin package {PluginName}", pluginName);
            return new PluginLoadResult
            {
                Success = false,
                PluginName = pluginName,
                Error = exception.Message
            };
        }
    }

    private void LoadDiscoveredPlugins(HashSet<string> unreadableDirectories)
    {
        foreach (var request in DiscoverPlugins(unreadableDirectories))
        {
            try
            {
                LoadFromAssemblyPath(request);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Failed to load plugin {PluginId} from {AssemblyPath}", request.PluginId, request.AssemblyPath);
            }
        }
    }

    /// <summary>A plugin name becomes a file name, so it may hold no path or invalid file-name characters.</summary>
    private static void ValidatePluginName(string pluginName)
    {
        if (pluginName is "." or ".." || pluginName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            pluginName.Contains('/') || pluginName.Contains('\\'))
            throw new ArgumentException($"Invalid plugin name '{pluginName}'.", nameof(pluginName));
    }

    private static void WriteSingleFileManifest(string manifestPath, string pluginId, string entryAssembly) =>
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(
            new PluginDiscoveryManifestDocument { PluginId = pluginId, EntryAssembly = entryAssembly },
            PluginDiscoveryManifestOptions));

    /// <summary>The index of the watched folder that holds the manifest, or int.MaxValue when the manifest is gone or outside them.</summary>
    private int ReadRootPriority(string manifestPath)
    {
        if (!File.Exists(manifestPath))
            return int.MaxValue;
        for (var index = 0; index < watchedFolders.Count; index++)
        {
            if (IsPathUnderRoot(manifestPath, watchedFolders[index]))
                return index;
        }

        return int.MaxValue;
    }

    private static void PublishSingleFileAssembly(string temporaryAssembly, string temporaryManifest, string targetAssembly, string targetManifest)
    {
        File.Copy(temporaryAssembly, targetAssembly, overwrite: true);
        File.Copy(temporaryManifest, targetManifest, overwrite: true);
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Staged copies live under the shadow-copy root and are never plugins of their own.</summary>
    private bool IsExcludedManifest(string manifestPath) => IsPathUnderRoot(manifestPath, shadowCopyRoot);

    private static bool IsPathUnderRoot(string path, string root)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        return relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) && !Path.IsPathRooted(relative);
    }

    private static bool PathsEqual(string? first, string? second) =>
        first is not null && second is not null &&
        string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    private static void CopyIfChanged(string sourcePath, string destinationPath)
    {
        if (!FilesHaveSameContent(sourcePath, destinationPath))
            File.Copy(sourcePath, destinationPath, overwrite: true);
    }

    private static string ComputeFileSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, ReadBufferSize);
        if (stream.Length > MaxFingerprintFileBytes)
            throw new InvalidOperationException($"Plugin file {path} is larger than {MaxFingerprintFileBytes} bytes.");
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static bool IsHostProvidedAssembly(string path)
    {
        try
        {
            return AssemblyName.GetAssemblyName(path).Name is { } name && HostAssemblyNames.Contains(name);
        }
        catch (Exception exception) when (exception is BadImageFormatException or IOException)
        {
            return false;
        }
    }

    /// <summary>Adds an assembly and, beside it, its portable PDB; the module records the types the assembly defines.</summary>
    private static void AddAssemblyFiles(string sourcePath, string relativeDestinationPath, bool isEntry,
        Dictionary<string, PluginSourceFile> files, List<PluginModule> modules)
    {
        files[relativeDestinationPath] = new PluginSourceFile(sourcePath, relativeDestinationPath);
        string symbolsSource = Path.ChangeExtension(sourcePath, ".pdb");
        string? symbolsDestination = null;
        if (File.Exists(symbolsSource))
        {
            symbolsDestination = Path.ChangeExtension(relativeDestinationPath, ".pdb");
            files[symbolsDestination] = new PluginSourceFile(symbolsSource, symbolsDestination);
        }

        modules.Add(new PluginModule(Path.GetFileNameWithoutExtension(relativeDestinationPath), relativeDestinationPath,
            symbolsDestination, ReadTypeNames(sourcePath), isEntry));
    }

    private static IReadOnlySet<string> ReadTypeNames(string assemblyPath)
    {
        using var stream = File.OpenRead(assemblyPath);
        using var reader = new PEReader(stream);
        var metadata = reader.GetMetadataReader();
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var handle in metadata.TypeDefinitions)
        {
            var type = metadata.GetTypeDefinition(handle);
            var name = metadata.GetString(type.Name);
            var space = metadata.GetString(type.Namespace);
            names.Add(space.Length == 0 ? name : space + "." + name);
        }

        return names;
    }

    private static void AddOptionalFile(string sourcePath, string relativeDestinationPath, Dictionary<string, PluginSourceFile> files)
    {
        if (File.Exists(sourcePath))
            files[relativeDestinationPath] = new PluginSourceFile(sourcePath, relativeDestinationPath);
    }

    /// <summary>The runtime assembly file names listed under the deps.json targets.</summary>
    private static IEnumerable<string> ReadDependencyAssemblyNames(string dependencyManifestPath)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(dependencyManifestPath));
        if (!document.RootElement.TryGetProperty("targets", out var targets))
            return [];
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var target in targets.EnumerateObject())
            foreach (var library in target.Value.EnumerateObject())
                if (library.Value.TryGetProperty("runtime", out var runtime))
                    foreach (var file in runtime.EnumerateObject())
                        names.Add(Path.GetFileName(file.Name));
        return names;
    }

    /// <summary>A dependency staged from beside the entry assembly; none when the file is not there.</summary>
    private static ResolvedManifestSource? ResolveDependencySource(string directory, string dependencyName)
    {
        var path = Path.Combine(directory, dependencyName);
        return File.Exists(path) ? new ResolvedManifestSource(path, dependencyName) : null;
    }

    private static bool IsIndicatorType(Type type) =>
        type is { IsAbstract: false, IsGenericTypeDefinition: false } && typeof(IIndicator).IsAssignableFrom(type);

    private PluginIndicator? CreateIndicator(Type type) =>
        type.GetConstructor(Type.EmptyTypes) is null
            ? null
            : new PluginIndicator(type, new PluginIndicatorCatalogEntry(type.Name, type.FullName ?? type.Name));

    internal sealed class ChartRequest
    {
        public string PluginId { get; init; } = string.Empty;
        public string AssemblyPath { get; init; } = string.Empty;
        public string ManifestPath { get; init; } = string.Empty;
        public int RootPriority { get; init; }
    }

    internal readonly record struct RemovalResult(bool Removed, int AlgorithmCount, int IndicatorCount)
    {
        public static RemovalResult NotRemoved => default;
    }

    private sealed class PluginDiscoveryManifestDocument
    {
        public string? PluginId { get; set; }
        public string? EntryAssembly { get; set; }
    }

    private sealed record PluginSourceFile(string SourcePath, string RelativeDestinationPath);

    private sealed record ResolvedManifestSource(string SourcePath, string RelativeDestinationPath);

    private sealed record PluginModule(string AssemblyName, string RelativeAssemblyPath, string? RelativeSymbolsPath,
        IReadOnlySet<string> TypeNames, bool IsEntry)
    {
        public PluginDebugModuleInfo ToDebugModuleInfo(string stagingDirectory) => new()
        {
            AssemblyName = AssemblyName,
            LoadedAssemblyPath = Path.Combine(stagingDirectory, RelativeAssemblyPath),
            LoadedSymbolsPath = RelativeSymbolsPath is null ? null : Path.Combine(stagingDirectory, RelativeSymbolsPath),
            TypeNames = TypeNames
        };
    }

    /// <summary>The files of a plugin as staged together, and their fingerprint.</summary>
    private sealed record PluginPayload(string EntryAssemblyRelativePath, PluginSourceFile[] Files, PluginModule[] Modules, string Fingerprint);

    private sealed record StagedPayload(string EntryAssemblyPath, PluginDebugModuleInfo[] DebugModules);

    private sealed record PluginIndicatorCatalogEntry(string Name, string TypeName);

    private sealed partial record PluginIndicator(Type Type, PluginIndicatorCatalogEntry Catalog);

    private sealed class LoadedPlugin
    {
        public required string Name { get; init; }
        public required string SourceDllPath { get; init; }
        public string? ManifestPath { get; init; }
        public int RootPriority { get; init; }
        public required string ShadowCopyDllPath { get; init; }
        public required string Hash { get; init; }
        public required string RuntimePayloadHash { get; init; }
        public required LoadedPluginSourceFile[] SourcePayloadFiles { get; init; }
        public required PluginDebugModuleInfo[] DebugModules { get; init; }
        public required PluginLoadContext Context { get; init; }
        public required Assembly Assembly { get; init; }
        public required List<Type> AlgorithmTypes { get; init; }
        public required List<AlgorithmInfo> Algorithms { get; init; }
        public required List<Type> IndicatorTypes { get; init; }
        public required List<PluginIndicatorCatalogEntry> IndicatorCatalog { get; init; }
        public DateTime LoadedAt { get; init; }
    }

    /// <summary>
    /// A collectible context per plugin load: the plugin's own dependencies resolve from its staging
    /// folder, and the host's assemblies (the algorithm API and what it references) from the host.
    /// </summary>
    private sealed class PluginLoadContext(string pluginId, string entryAssemblyPath, IReadOnlySet<string> hostAssemblyNames)
        : AssemblyLoadContext("plugin:" + pluginId, isCollectible: true)
    {
        private readonly AssemblyDependencyResolver resolver = new(entryAssemblyPath);

        protected override Assembly? Load(AssemblyName assemblyName)
        {
            if (assemblyName.Name is { } name && hostAssemblyNames.Contains(name))
                return null;
            return resolver.ResolveAssemblyToPath(assemblyName) is { } path ? LoadFromAssemblyPath(path) : null;
        }

        protected override IntPtr LoadUnmanagedDll(string unmanagedDllName) =>
            resolver.ResolveUnmanagedDllToPath(unmanagedDllName) is { } path ? LoadUnmanagedDllFromPath(path) : IntPtr.Zero;
    }
}
