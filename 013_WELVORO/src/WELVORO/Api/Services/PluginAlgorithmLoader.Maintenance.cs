/*
 * Keeps the loaded plugin set in step with manifest files on disk. DiscoverPlugins walks each
 * watched folder for manifests and turns each into a ChartRequest through TryLoadLegacyBinding;
 * when several folders name the same plugin ID, the earliest folder wins. UnloadPlugin later
 * re-checks one loaded plugin's manifest to decide whether the plugin should go.
 * LoadFromAssemblyPath hashes and stages a plugin's files, loads them into their own
 * PluginLoadContext, and swaps the result into the shared plugins map, unloading the context it
 * replaces. Configure must run first, because discovery reads watchedFolders and staging reads the
 * shadow-copy root it sets.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using Analytics.Series;

namespace WELVORO.Api.Services;

public sealed partial class PluginAlgorithmLoader
{
    /// <summary>
    /// Collects the simple names of the assembly that defines AlgorithmBase and of every assembly
    /// reachable from it through references, breadth first. The set is handed to each
    /// PluginLoadContext as the host's assembly names.
    /// </summary>
    private static IReadOnlySet<string> LoadHostAssemblyNames()
    {
        // The set is case-insensitive, so a name seen in two casings is recorded and walked only
        // once.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pending = new Queue<Assembly>();
        pending.Enqueue(typeof(AlgorithmBase).Assembly);

        while (pending.Count > 0)
        {
            var assembly = pending.Dequeue();
            string? name = assembly.GetName().Name;
            // A name already in the set means that assembly has been walked, which also stops
            // cycles in the reference graph.
            if (string.IsNullOrWhiteSpace(name) || !names.Add(name))
                continue;

            foreach (var reference in assembly.GetReferencedAssemblies()
                         .Where(static reference => !string.IsNullOrWhiteSpace(reference.Name)))
            {
                try
                {
                    // A reference that cannot be resolved in the default context is left out,
                    // along with everything that only it would have led to.
                    pending.Enqueue(AssemblyLoadContext.Default.LoadFromAssemblyName(reference));
                }
                catch
                {
                    // Optional host dependencies may be unavailable.
                }
            }
        }

        return names;
    }

    /// <summary>
    /// Normalizes the three paths, publishes them together under syncRoot, then makes sure every
    /// directory exists on disk.
    /// </summary>
    private void Configure(
        IEnumerable<string> folders,
        string pluginsFolder,
        string shadowCopyRootPath)
    {
        ArgumentNullException.ThrowIfNull(folders);
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginsFolder);
        ArgumentException.ThrowIfNullOrWhiteSpace(shadowCopyRootPath);

        // Blank entries are dropped and the rest made absolute before deduplication, so "plugins"
        // and "./plugins" from the same working directory collapse to one folder. The order of
        // first appearance is kept, and it later becomes each folder's root priority in
        // DiscoverPlugins.
        string[] normalizedFolders = folders
            .Where(static folder => !string.IsNullOrWhiteSpace(folder))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (normalizedFolders.Length == 0)
            throw new ArgumentException("At least one plugin discovery folder is required.", nameof(folders));

        string normalizedPluginsFolder = Path.GetFullPath(pluginsFolder);
        string normalizedShadowCopyRoot = Path.GetFullPath(shadowCopyRootPath);

        lock (syncRoot)
        {
            shadowCopyRoot = normalizedShadowCopyRoot;
            primaryPluginsFolder = normalizedPluginsFolder;
            watchedFolders = normalizedFolders;
        }

        Directory.CreateDirectory(primaryPluginsFolder);
        foreach (var watchedFolder in watchedFolders)
            Directory.CreateDirectory(watchedFolder);
        Directory.CreateDirectory(shadowCopyRoot);
    }

    /// <summary>
    /// Decides whether a loaded plugin's manifest still backs it and, if not, drops the plugin and
    /// unloads its context. Any doubt keeps the plugin: a manifest in an unreadable directory, an
    /// I/O error, or a manifest that no longer parses.
    /// </summary>
    internal RemovalResult UnloadPlugin(
        string pluginId,
        IReadOnlySet<string>? unreadableDirectories = null)
    {
        if (!plugins.TryGetValue(pluginId, out var existing))
            return RemovalResult.NotRemoved;

        // A plugin without a manifest path is never removed here.
        if (string.IsNullOrWhiteSpace(existing.ManifestPath))
            return RemovalResult.NotRemoved;

        // A current priority of int.MaxValue from ReadRootPriority, or a manifest that now matches
        // the exclusion rule, removes the plugin outright. The exception is a plugin that was
        // itself recorded with int.MaxValue.
        int currentRootPriority = ReadRootPriority(existing.ManifestPath);
        bool remove = existing.RootPriority != int.MaxValue
                      && (currentRootPriority == int.MaxValue || IsExcludedManifest(existing.ManifestPath));
        if (!remove)
        {
            // This directory could not be listed during the current pass, so the manifest's
            // absence proves nothing.
            if (unreadableDirectories != null &&
                unreadableDirectories.Any(directory => IsPathUnderRoot(existing.ManifestPath, directory)))
            {
                return RemovalResult.NotRemoved;
            }

            try
            {
                // Probes for the file so that a missing manifest or directory throws. That case
                // falls through the empty catch to removal.
                File.GetAttributes(existing.ManifestPath);
                // The plugin stays when the manifest still names the same ID, and also when it no
                // longer binds at all. Removal goes ahead only when the manifest now binds a
                // different ID, for example after being edited from "alpha" to "beta".
                if (!TryLoadLegacyBinding(existing.ManifestPath, currentRootPriority, out var request, out _) ||
                    request!.PluginId.Equals(pluginId, StringComparison.OrdinalIgnoreCase))
                {
                    return RemovalResult.NotRemoved;
                }
            }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
            {
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return RemovalResult.NotRemoved;
            }
        }

        // The key-value overload removes the entry only while it still maps to the instance read
        // at the start, so a plugin reloaded in the meantime stays in place.
        if (!plugins.TryRemove(new KeyValuePair<string, LoadedPlugin>(pluginId, existing)))
            return RemovalResult.NotRemoved;
        existing.Context?.Unload();

        logger.LogInformation(
            "Removed plugin {PluginName} whose manifest {ManifestPath} is no longer available",
            existing.Name,
            existing.ManifestPath);
        return new RemovalResult(true, existing.Algorithms.Count, existing.IndicatorCatalog.Count);
    }

    /// <summary>
    /// Builds the list of plugins that the watched folders describe. Directories that could not be
    /// listed are added to unreadableDirectories, a set the caller may pass in and reuse
    /// afterwards.
    /// </summary>
    internal IReadOnlyList<ChartRequest> DiscoverPlugins(
        HashSet<string>? unreadableDirectories = null)
    {
        unreadableDirectories ??= new HashSet<string>();
        // Reads the list reference once, so reassigning watchedFolders during the scan does not
        // change which folders this pass walks.
        IReadOnlyList<string> folders = watchedFolders;

        var requestsById = new Dictionary<string, ChartRequest>(StringComparer.OrdinalIgnoreCase);
        // A folder's index is its root priority. If watched folders A and B both hold a manifest
        // for plugin "x", A's binding gets priority 0 and is kept, and B's is logged as a
        // duplicate.
        for (int rootIndex = 0; rootIndex < folders.Count; rootIndex++)
        {
            string folder = folders[rootIndex];
            // Sorting means that among duplicate IDs inside one folder, the first path in
            // case-insensitive order wins, whatever the traversal order was.
            foreach (string manifestPath in EnumerateManifestFiles(
                             folder,
                             directory => unreadableDirectories.Add(directory))
                         .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                if (IsExcludedManifest(manifestPath))
                    continue;

                if (!TryLoadLegacyBinding(manifestPath, rootIndex, out var request, out string reason))
                {
                    logger.LogWarning(
                        "Ignoring invalid legacy plugin artifact binding {ManifestPath}: {Reason}",
                        manifestPath, reason);
                    continue;
                }

                if (requestsById.ContainsKey(request!.PluginId))
                {
                    logger.LogWarning(
                        "Ignoring duplicate legacy plugin artifact binding {ManifestPath} for existing plugin {PluginId}",
                        manifestPath, request.PluginId);
                    continue;
                }

                requestsById[request.PluginId] = request;
            }
        }

        // Requests whose manifest sits in a directory that failed to list are dropped. This filter
        // runs only at ToArray, after every folder has been scanned, so it sees the complete set.
        // The result is ordered by priority, then by ID.
        return requestsById.Values
            .Where(request => !unreadableDirectories.Contains(
                Path.GetDirectoryName(request.ManifestPath) ?? string.Empty))
            .OrderBy(request => request.RootPriority)
            .ThenBy(request => request.PluginId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Walks depth first with an explicit stack, yielding each directory's manifest files before
    /// its subdirectories are visited. Directory order is not stable, which is why callers sort the
    /// results.
    /// </summary>
    private static IEnumerable<string> EnumerateManifestFiles(string root, Action<string>? onError)
    {
        var pending = new Stack<string>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            string directory = pending.Pop();
            string[] manifestFiles;
            string[] subdirectories;
            try
            {
                manifestFiles = Directory.GetFiles(directory, "*" + ManifestSuffix);
                subdirectories = Directory.GetDirectories(directory);
            }
            catch (DirectoryNotFoundException)
            {
                // A directory deleted between being listed and being visited is skipped without
                // being reported.
                continue;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An unreadable directory is reported through onError and not descended into.
                onError?.Invoke(directory);
                continue;
            }

            foreach (string manifestFile in manifestFiles)
                yield return manifestFile;

            foreach (string subdirectory in subdirectories)
            {
                string name = Path.GetFileName(subdirectory);
                // Build output and Git folders are never searched.
                if (name.Equals("bin", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("obj", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals(".git", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                pending.Push(subdirectory);
            }
        }
    }

    /// <summary>
    /// Loads one plugin request into a fresh PluginLoadContext and records it in the plugins map.
    /// When stagedEntry is given, that file is checked, hashed and staged in place of
    /// request.AssemblyPath, while AssemblyPath stays recorded as the source path. publish runs
    /// just before the map is updated, and also on the unchanged path.
    /// </summary>
    [UnconditionalSuppressMessage(
        "Trimming",
        "IL2026",
        Justification = "Collectible plugin assembly loading is only exercised on the managed worker boundary, not in the NativeAOT gateway.")]
    private PluginLoadResult LoadFromAssemblyPath(
        ChartRequest request,
        string? stagedEntry = null,
        Action? publish = null)
    {
        string sourceAssemblyPath = request.AssemblyPath;
        if (!File.Exists(stagedEntry ?? sourceAssemblyPath))
        {
            return new PluginLoadResult
            {
                Success = false,
                PluginName = request.PluginId,
                Error = "Plugin assembly not found: " + sourceAssemblyPath
            };
        }

        string sourceHash = ComputeFileSha256(stagedEntry ?? sourceAssemblyPath);
        PluginPayload payload = BuildPayload(sourceAssemblyPath, stagedEntry);
        // Reload is skipped only when the entry file hash, the whole-payload fingerprint and both
        // recorded paths all match. A changed dependency alone changes the fingerprint and forces
        // a reload.
        if (plugins.TryGetValue(request.PluginId, out var existing) &&
            existing.Hash == sourceHash &&
            existing.RuntimePayloadHash == payload.Fingerprint &&
            PathsEqual(existing.SourceDllPath, sourceAssemblyPath) &&
            PathsEqual(existing.ManifestPath, request.ManifestPath))
        {
            publish?.Invoke();
            logger.LogDebug("Plugin {PluginId} is unchanged; skipping reload", request.PluginId);
            return new PluginLoadResult
            {
                Success = true,
                PluginName = request.PluginId,
                Hash = sourceHash,
                AlgorithmCount = existing.Algorithms.Count,
                IndicatorCount = existing.IndicatorCatalog.Count,
                IndicatorTypes = existing.IndicatorCatalog.Select(entry => entry.Name).ToList(),
                WasUpdated = false
            };
        }

        // The staging directory is named by fingerprint, so changed content is copied into a new
        // directory beside the previous payload's files.
        StagedPayload stagedPayload = StagePayload(request.PluginId, payload);
        string assemblyPath = stagedPayload.EntryAssemblyPath;
        var isolatedLoadContext =
            new PluginLoadContext(request.PluginId, assemblyPath, HostAssemblyNames);
        try
        {
            var assembly = isolatedLoadContext.LoadFromAssemblyPath(assemblyPath);

            // GetTypes throws if any type fails to load. That lands in the catch below and fails
            // the whole plugin.
            var allTypes = assembly.GetTypes().Where(type => type.IsClass).ToList();
            var algorithmTypes = allTypes
                .Where(type => type.IsSubclassOf(typeof(AlgorithmBase)))
                .ToList();
            // An algorithm whose metadata cannot be built is logged and skipped. Entries that come
            // back null or with a blank name are dropped, so the count can be lower than
            // algorithmTypes.Count.
            var algorithms = algorithmTypes
                .Select(type =>
                {
                    try
                    {
                        return PluginAlgorithmMetadataFactory.Create(type, request.PluginId);
                    }
                    catch (Exception exception)
                    {
                        logger.LogWarning(
                            exception,
                            "Skipping algorithm {AlgorithmType} from {AssemblyPath} because its metadata failed to load",
                            type.FullName,
                            assemblyPath);
                        return null;
                    }
                })
                .Where(info => info != null && !string.IsNullOrWhiteSpace(info.Name))
                .Cast<AlgorithmInfo>()
                .ToList();
            var indicatorTypes = allTypes
                .Where(IsIndicatorType)
                .ToList();
            var indicatorCatalog = indicatorTypes
                .Select(CreateIndicator)
                .Where(indicator => indicator != null)
                .Select(indicator => indicator!.Catalog)
                .ToList();

            var loadedPlugin = new LoadedPlugin
            {
                Name = request.PluginId,
                SourceDllPath = sourceAssemblyPath,
                ManifestPath = request.ManifestPath,
                RootPriority = request.RootPriority,
                ShadowCopyDllPath = assemblyPath,
                Hash = sourceHash,
                RuntimePayloadHash = payload.Fingerprint,
                SourcePayloadFiles = payload.Files
                    .Select(file => new LoadedPluginSourceFile(file.SourcePath, file.RelativeDestinationPath))
                    .ToArray(),
                DebugModules = stagedPayload.DebugModules,
                Context = isolatedLoadContext,
                Assembly = assembly,
                AlgorithmTypes = algorithmTypes,
                Algorithms = algorithms,
                IndicatorTypes = indicatorTypes,
                IndicatorCatalog = indicatorCatalog,
                LoadedAt = DateTime.UtcNow
            };

            // wasUpdated reports whether an entry with this ID already existed.
            bool wasUpdated = plugins.TryGetValue(request.PluginId, out var previous);
            // If publish throws, the catch unloads the new context, and the previous plugin stays
            // in the map.
            publish?.Invoke();
            plugins[request.PluginId] = loadedPlugin;
            // The old context is unloaded only after the new plugin is visible in the map.
            if (previous != null && !ReferenceEquals(previous.Context, isolatedLoadContext))
                previous.Context?.Unload();

            logger.LogInformation(
                "Loaded plugin {PluginId}: {AlgorithmCount} algorithms, {IndicatorCount} indicators from {AssemblyPath}",
                request.PluginId,
                algorithms.Count,
                indicatorCatalog.Count,
                sourceAssemblyPath);

            return new PluginLoadResult
            {
                Success = true,
                PluginName = request.PluginId,
                Hash = sourceHash,
                AlgorithmCount = algorithms.Count,
                AlgorithmNames = algorithms.Select(algorithm => algorithm.Name).ToList(),
                IndicatorCount = indicatorCatalog.Count,
                IndicatorTypes = indicatorCatalog.Select(entry => entry.Name).ToList(),
                WasUpdated = wasUpdated
            };
        }
        catch (Exception exception)
        {
            // Every failure unloads the new context and is rethrown as an
            // InvalidOperationException that wraps the cause.
            isolatedLoadContext.Unload();
            throw new InvalidOperationException(
                $"Failed to load plugin assembly {sourceAssemblyPath}: {exception.Message}",
                exception);
        }
    }

    /// <summary>
    /// Reads one manifest and turns it into a ChartRequest, returning false with a reason instead
    /// of throwing. Any exception, including ones from parsing or ValidatePluginName, becomes the
    /// reason.
    /// </summary>
    private bool TryLoadLegacyBinding(
        string manifestPath,
        int folderRootPriority,
        out ChartRequest? request,
        out string reason)
    {
        request = null;
        reason = string.Empty;

        try
        {
            string fullManifestPath = Path.GetFullPath(manifestPath);
            var manifest = WelvoroJsonSerializer.Deserialize<PluginDiscoveryManifestDocument>(
                File.ReadAllText(fullManifestPath),
                PluginDiscoveryManifestOptions);
            if (manifest == null)
            {
                reason = "manifest is empty";
                return false;
            }

            if (string.IsNullOrWhiteSpace(manifest.PluginId))
            {
                reason = "manifest has no plugin ID";
                return false;
            }

            ValidatePluginName(manifest.PluginId.Trim());

            string artifactDirectory = Path.GetDirectoryName(fullManifestPath) ?? primaryPluginsFolder;

            bool hasEntry = !string.IsNullOrWhiteSpace(manifest.EntryAssembly);
            if (!hasEntry)
            {
                reason = "manifest does not name an entry assembly";
                return false;
            }

            // A relative entry is resolved against the manifest's directory. A manifest at
            // /p/a/x.ammplugin.json naming "bin/x.dll" points to /p/a/bin/x.dll.
            string entryPath = Path.IsPathRooted(manifest.EntryAssembly!)
                ? Path.GetFullPath(manifest.EntryAssembly!)
                : Path.GetFullPath(Path.Combine(artifactDirectory, manifest.EntryAssembly!));
            if (!File.Exists(entryPath))
            {
                reason = $"entry assembly {entryPath} does not exist";
                return false;
            }

            // Negative folder priorities are clamped to 0.
            request = new ChartRequest
            {
                PluginId = manifest.PluginId.Trim(),
                ManifestPath = fullManifestPath,
                AssemblyPath = entryPath,
                RootPriority = Math.Max(folderRootPriority, 0)
            };

            return true;
        }
        catch (Exception exception)
        {
            reason = exception.Message;
            return false;
        }
    }
}
