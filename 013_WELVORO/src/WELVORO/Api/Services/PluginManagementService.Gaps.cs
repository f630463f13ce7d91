using System.Xml.Linq;
using WELVORO.Api.Models;
using WELVORO.Core.Plugins;

namespace WELVORO.Api.Services;

public sealed partial class PluginManagementService
{
    public PluginManagementService(
        PluginSettingsStore settingsStore,
        PluginAlgorithmLoader loader,
        PluginFolderWatcher folderWatcher,
        WebSocketHandler webSocketHandler,
        ILogger<PluginManagementService> logger,
        PluginArtifactCatalogService catalogService)
    {
        _settingsStore = settingsStore;
        _loader = loader;
        _folderWatcher = folderWatcher;
        _webSocketHandler = webSocketHandler;
        _logger = logger;
        _catalogService = catalogService;
    }

    public PluginWorkspaceSettings GetSettings() => _settingsStore.Get();

    /// <summary>Saves the settings, points the loader at the new folders and rereads the artifact catalog.</summary>
    public async Task<PluginWorkspaceSettings> SaveSettingsAsync(UpdatePluginWorkspaceSettingsRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var current = _settingsStore.Get();
        var saved = await _settingsStore.SaveAsync(new PluginWorkspaceSettings
        {
            DefaultFolder = request.DefaultFolder ?? current.DefaultFolder,
            WatchedFolders = request.WatchedFolders ?? current.WatchedFolders,
            ShadowCopyFolder = request.ShadowCopyFolder ?? current.ShadowCopyFolder
        }).ConfigureAwait(false);
        _loader.UpdateConfiguration(saved.WatchedFolders, saved.DefaultFolder, saved.ShadowCopyFolder!);
        _catalogService.Refresh();
        return saved;
    }

    /// <summary>A blank kind is an algorithm; otherwise algorithm, indicator or both, in any case.</summary>
    private static PluginScaffoldKind ParseKind(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
            return PluginScaffoldKind.Algorithm;
        return Enum.TryParse<PluginScaffoldKind>(kind.Trim(), ignoreCase: true, out var parsed) && Enum.IsDefined(parsed)
            ? parsed
            : throw new InvalidOperationException("Plugin kind must be algorithm, indicator or both: " + kind);
    }

    private static string NormalizeKind(PluginScaffoldKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>A blank target is the workspace's default folder; a given one is resolved to the real folder it names.</summary>
    private static string ResolveTargetRoot(string? targetFolder, PluginWorkspaceSettings settings) =>
        ResolvePhysicalPath(string.IsNullOrWhiteSpace(targetFolder) ? settings.DefaultFolder : targetFolder);

    /// <summary>The SDK assemblies a scaffold copies are those shipped beside the API.</summary>
    private static string ResolveSdkAssemblyPath(string fileName) => Path.Combine(AppContext.BaseDirectory, fileName);

    /// <summary>
    /// Copies the SDK assemblies shipped beside the API into the project's App_Data/plugins folder,
    /// as a scaffold does, and points each reference to them in the project file at those copies.
    /// Returns the files written. A missing project or assembly, or a project that references
    /// neither assembly, throws.
    /// </summary>
    public IReadOnlyList<string> RepairPluginReferences(PluginReferenceRepairRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectFile);
        var projectFile = ResolvePhysicalPath(request.ProjectFile);
        if (!File.Exists(projectFile))
            throw new FileNotFoundException("Plugin project not found.", projectFile);

        var project = XDocument.Load(projectFile, LoadOptions.PreserveWhitespace);
        var assemblyFolder = Path.Combine(Path.GetDirectoryName(projectFile)!, "App_Data", "plugins");
        var written = new List<string>();
        foreach (var assemblyName in new[] { "WELVORO.PluginSdk", "WELVORO.Core" })
        {
            var references = project.Descendants()
                .Where(element => element.Name.LocalName is "Reference" or "ProjectReference"
                    && new[] { assemblyName, assemblyName + ".dll", assemblyName + ".csproj" }.Contains(
                        Path.GetFileName(((string?)element.Attribute("Include") ?? string.Empty).Split(',')[0].Trim()), StringComparer.OrdinalIgnoreCase))
                .ToList();
            if (references.Count == 0)
                continue;

            var source = ResolveSdkAssemblyPath(assemblyName + ".dll");
            if (!File.Exists(source))
                throw new FileNotFoundException("Required file not found.", source);
            Directory.CreateDirectory(assemblyFolder);
            var destination = Path.Combine(assemblyFolder, assemblyName + ".dll");
            File.Copy(source, destination, overwrite: true);
            written.Add(destination);

            var ns = references[0].Name.Namespace;
            foreach (var reference in references)
            {
                // The project's own reference options (Private, ExcludeAssets) stay as written.
                reference.Name = ns + "Reference";
                reference.SetAttributeValue("Include", assemblyName);
                reference.SetElementValue(ns + "HintPath", Path.GetRelativePath(Path.GetDirectoryName(projectFile)!, destination));
            }
        }

        if (written.Count == 0)
            throw new InvalidOperationException("The project references no WELVORO SDK assembly: " + projectFile);
        project.Save(projectFile);
        written.Add(projectFile);
        _logger.LogInformation("Repaired SDK references of {ProjectFile}", projectFile);
        return written;
    }
}
