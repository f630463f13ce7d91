/*
 * Loads plugin assemblies into their own load contexts and creates algorithms from them.
 * UpdateConfiguration sets the folders, reloads what it discovers, then sweeps stale plugins.
 * LoadPlugin writes an uploaded assembly and manifest to temporary files, loads from them, and
 * lets LoadFromAssemblyPath move them into place. CreateAlgorithm looks up an algorithm by name
 * among the loaded candidates and instantiates it. UpdateConfiguration and LoadPlugin do their
 * loading under syncRoot.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using Analytics.Series;

namespace WELVORO.Api.Services;

public sealed partial class PluginAlgorithmLoader(ILogger<PluginAlgorithmLoader> logger) : IDisposable
{
    /// <summary>
    /// Every discovery manifest file name ends with this suffix.
    /// </summary>
    internal const string ManifestSuffix = ".ammplugin.json";

    private const int ReadBufferSize = 4096;
    private const long MaxFingerprintFileBytes = 512L * 1024 * 1024;

    private static readonly JsonSerializerOptions PluginDiscoveryManifestOptions = WelvoroJsonSerializer.Options;
    /// <summary>
    /// Computed once, when the type is first used.
    /// </summary>
    private static readonly IReadOnlySet<string> HostAssemblyNames = LoadHostAssemblyNames();

    private string shadowCopyRoot = string.Empty;
    private string primaryPluginsFolder = string.Empty;
    private IReadOnlyList<string> watchedFolders = [];
    private readonly ILogger<PluginAlgorithmLoader> logger = logger;
    private bool disposed;

    /// <summary>
    /// Configure, discovery and the stale-plugin sweep run inside one lock. The sweep therefore
    /// sees the same unreadable-directory set that discovery filled, and keeps plugins whose
    /// folders could not be read.
    /// </summary>
    public void UpdateConfiguration(
        IEnumerable<string> watchedFolders,
        string primaryPluginsFolder,
        string shadowCopyRoot)
    {
        HashSet<string>? unreadableDirectories = null;
        lock (syncRoot)
        {
            Configure(watchedFolders, primaryPluginsFolder, shadowCopyRoot);
            unreadableDirectories = new HashSet<string>();
            LoadDiscoveredPlugins(unreadableDirectories);

            foreach (string pluginId in plugins.Keys)
            {
                UnloadPlugin(pluginId, unreadableDirectories);
            }
        }
    }

    public PluginLoadResult LoadPlugin(string pluginName, Stream dllStream)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginName);
        ArgumentNullException.ThrowIfNull(dllStream);
        ValidatePluginName(pluginName);

        // The key is upper-cased so that uploads whose names differ only in case wait on the same
        // lock. The asynchronous acquire is waited on synchronously.
        using var transactionHandle = transactionLocks.AcquireAsync(
            pluginName.ToUpperInvariant()).AsTask().GetAwaiter().GetResult();

        string targetAssembly = Path.Combine(primaryPluginsFolder, pluginName + ".dll");
        string targetManifest = Path.Combine(primaryPluginsFolder, pluginName + ManifestSuffix);
        // A fresh GUID per call keeps concurrent or leftover temporary files apart.
        string temporaryAssembly =
            $"{targetAssembly}.{Guid.NewGuid():N}.upload";
        string temporaryManifest = temporaryAssembly + ".manifest.tmp";
        try
        {
            using (var temporaryStream = File.Create(temporaryAssembly))
                dllStream.CopyTo(temporaryStream);

            WriteSingleFileManifest(
                temporaryManifest,
                pluginName,
                Path.GetFileName(targetAssembly));

            lock (syncRoot)
            {
                var uploadedRequest = new ChartRequest
                {
                    PluginId = pluginName,
                    AssemblyPath = targetAssembly,
                    ManifestPath = targetManifest,
                    RootPriority = ReadRootPriority(targetManifest)
                };
                // The temporary assembly is the one loaded and hashed. PublishSingleFileAssembly
                // runs as the publish step just before the plugin is recorded, so files move into
                // their target names only once loading has got that far.
                return LoadFromAssemblyPath(
                    uploadedRequest,
                    temporaryAssembly,
                    () => PublishSingleFileAssembly(
                        temporaryAssembly,
                        temporaryManifest,
                        targetAssembly,
                        targetManifest));
            }
        }
        catch (Exception exception)
        {
            // Failures are logged and returned as an unsuccessful result rather than thrown. The
            // temporary files are removed on every path by the finally block.
            logger.LogError(exception, "Failed to load plugin {PluginName}", pluginName);
            return new PluginLoadResult
            {
                Success = false,
                PluginName = pluginName,
                Error = exception.Message
            };
        }
        finally
        {
            TryDeleteFile(temporaryAssembly);
            TryDeleteFile(temporaryManifest);
        }
    }

    /// <summary>
    /// Finds the algorithm whose name matches exactly (case-sensitive), optionally limited to one
    /// folder compared case-insensitively. No match returns null, and more than one match throws
    /// and asks for the folder. The type needs a public parameterless constructor; creation
    /// failures are logged and rethrown.
    /// </summary>
    [UnconditionalSuppressMessage(
        "Trimming",
        "IL2072",
        Justification =
            "Plugin algorithms are loaded from concrete plugin types that are required to expose public parameterless constructors.")]
    public AlgorithmBase? CreateAlgorithm(string algorithmName, string? folder = null)
    {
        if (string.IsNullOrWhiteSpace(algorithmName))
            return null;

        var entries = EnumerateAlgorithmCandidates()
            .Where(entry => string.Equals(entry.Name, algorithmName, StringComparison.Ordinal))
            .Where(entry => folder == null
                           || string.Equals(
                               entry.Folder,
                               folder,
                               StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (entries.Length == 0)
            return null;

        if (entries.Length > 1)
        {
            string folders = string.Join(", ", entries.Select(entry => entry.Folder).Distinct(StringComparer.Ordinal));
            throw new InvalidOperationException(
                $"Algorithm '{algorithmName}' exists in multiple plugin folders ({folders}). Specify the folder parameter.");
        }

        var requestedAlgorithm = entries[0];
        logger.LogInformation("Creating plugin algorithm {Folder}/{Algorithm} ({Type})",
            requestedAlgorithm.Folder,
            requestedAlgorithm.Name,
            requestedAlgorithm.Type.FullName);

        try
        {
            if (Activator.CreateInstance(requestedAlgorithm.Type) is not AlgorithmBase algorithm)
            {
                throw new InvalidOperationException(
                    $"Plugin type '{requestedAlgorithm.Type.FullName}' is not an AlgorithmBase");
            }

            return algorithm;
        }
        catch (Exception exception)
        {
            logger.LogError(
                exception,
                "Failed to create plugin algorithm {Folder}/{Algorithm}",
                requestedAlgorithm.Folder,
                requestedAlgorithm.Name);
            throw;
        }
    }
}
