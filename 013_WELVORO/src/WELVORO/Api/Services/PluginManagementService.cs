/*
 * Creates plugin projects from scaffold requests and turns every failure except a null request
 * into a response with Success set to false. The target root is resolved from the request and the
 * settings store. The generator also receives the SDK and Core assembly paths. ResolvePhysicalPath
 * maps a folder path to its real location by following directory links one segment at a time.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.Licensing;
using WELVORO.Core.Plugins;
using WELVORO.Optimization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// Scaffolds new C# plugin projects.
/// </summary>
public sealed partial class PluginManagementService
{
    private readonly PluginSettingsStore _settingsStore;
    private readonly PluginAlgorithmLoader _loader;
    private readonly PluginFolderWatcher _folderWatcher;
    private readonly WebSocketHandler _webSocketHandler;
    private readonly ILogger<PluginManagementService> _logger;
    private readonly PluginArtifactCatalogService _catalogService;

    public PluginScaffoldResponse ScaffoldPlugin(PluginScaffoldRequest request)
    {
        // A null request throws to the caller, because this check sits outside the try.
        ArgumentNullException.ThrowIfNull(request);

        try
        {
            // Parsing happens inside the try, so an unrecognized kind becomes a failure response.
            var kind = ParseKind(request.Kind);
            var settings = _settingsStore.Get();
            var resolvedTargetRoot = ResolveTargetRoot(request.TargetFolder, settings);
            var scaffoldResult = PluginScaffoldGenerator.Generate(new PluginScaffoldOptions
            {
                PluginId = request.PluginId,
                Kind = kind,
                TargetRoot = resolvedTargetRoot,
                PluginSdkAssemblyPath = ResolveSdkAssemblyPath("WELVORO.PluginSdk.dll"),
                CoreAssemblyPath = ResolveSdkAssemblyPath("WELVORO.Core.dll")
            });

            _logger.LogInformation(
                "Scaffolded {Kind} plugin '{PluginId}' in {ProjectFolder}",
                scaffoldResult.Kind,
                scaffoldResult.PluginId,
                scaffoldResult.ProjectFolder);

            return new PluginScaffoldResponse
            {
                Success = true,
                PluginId = scaffoldResult.PluginId,
                Kind = NormalizeKind(scaffoldResult.Kind),
                ProjectFolder = scaffoldResult.ProjectFolder,
                ProjectFile = scaffoldResult.ProjectFile,
                SolutionFile = scaffoldResult.SolutionFile,
                ManifestFile = scaffoldResult.ManifestFile,
                CreatedFiles = scaffoldResult.CreatedFiles
            };
        }
        catch (Exception ex)
        {
            // The failure response echoes the request's raw id and kind and carries the exception
            // message. The file fields stay unset.
            _logger.LogError(ex, "Failed to scaffold plugin '{PluginId}'", request.PluginId);

            return new PluginScaffoldResponse
            {
                Success = false,
                PluginId = request.PluginId,
                Kind = request.Kind,
                Error = ex.Message
            };
        }
    }

    private static string ResolvePhysicalPath(string path)
    {
        // GetFullPath makes relative input absolute, and trimming the separator makes "C:\a\" and
        // "C:\a" split the same way.
        var targetPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var pathRoot = Path.GetPathRoot(targetPath);

        if (string.IsNullOrWhiteSpace(pathRoot))
            throw new InvalidOperationException("Target folder must contain a valid drive or host root: " + path);

        var currentPath = pathRoot;
        var remainingPath = Path.GetRelativePath(pathRoot, targetPath);
        // A path that is just its root returns here.
        if (remainingPath == ".")
            return Path.GetFullPath(currentPath);

        var segments = remainingPath.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);

        // Segments that do not exist are appended as they are, and an existing link is replaced by
        // its final target. For example, C:\w\link\new with link pointing to D:\real gives C:\w,
        // then D:\real, then D:\real\new, even though new does not exist yet.
        for (var index = 0; index < segments.Length; index++)
        {
            var segment = segments[index];
            currentPath = Path.Combine(currentPath, segment);
            if (!Directory.Exists(currentPath))
                continue;

            var candidate = new DirectoryInfo(currentPath);
            if (!string.IsNullOrWhiteSpace(candidate.LinkTarget))
            {
                // ResolveLinkTarget(true) follows chained links. A null result throws instead of
                // keeping the link path.
                var resolvedTarget = candidate.ResolveLinkTarget(true)?.FullName
                                     ?? throw new InvalidOperationException($"Failed to resolve directory link target: {candidate.FullName}");
                currentPath = resolvedTarget;
            }
        }

        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(currentPath));
    }
}
