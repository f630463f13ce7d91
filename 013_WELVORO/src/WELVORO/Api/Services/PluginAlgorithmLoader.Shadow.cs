/*
 * Builds a plugin's payload and copies it into a shadow directory. BuildPayload gathers the entry
 * assembly, its optional .deps.json and .runtimeconfig.json, and the dependency assemblies the
 * .deps.json lists, then fingerprints them. StagePayload copies those files under
 * shadowCopyRoot/pluginId/fingerprint and reports where the entry assembly and debug modules ended
 * up.
 */
using WELVORO.Api.Models;
using Analytics.Series;

namespace WELVORO.Api.Services;

public sealed partial class PluginAlgorithmLoader
{
    /// <summary>
    /// Identical payloads reuse one staging directory, while any change in content produces a new
    /// one.
    /// </summary>
    private StagedPayload StagePayload(string pluginId, PluginPayload payload)
    {
        string shadowRoot = shadowCopyRoot;
        string stagingDirectory = Path.Combine(shadowRoot, pluginId, payload.Fingerprint);
        Directory.CreateDirectory(stagingDirectory);

        foreach (var file in payload.Files)
        {
            string destinationPath = Path.GetFullPath(
                Path.Combine(stagingDirectory, file.RelativeDestinationPath));
            // A relative destination such as "../x.dll" would resolve outside the staging
            // directory, so it is refused before that file is copied.
            if (!IsPathUnderRoot(destinationPath, stagingDirectory))
                throw new InvalidOperationException(
                    "Plugin member path escapes base before staging " + file.RelativeDestinationPath);

            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? stagingDirectory);
            CopyIfChanged(file.SourcePath, destinationPath);
        }

        PluginDebugModuleInfo[] debugModules = payload.Modules
            .Select(module => module.ToDebugModuleInfo(stagingDirectory))
            .ToArray();
        return new StagedPayload(
            Path.Combine(stagingDirectory, payload.EntryAssemblyRelativePath),
            debugModules);
    }

    /// <summary>
    /// Compares two files byte for byte, checking length first and then comparing in 80 KB chunks.
    /// A missing second file, or any I/O or access error, counts as different.
    /// </summary>
    private static bool FilesHaveSameContent(string firstPath, string secondPath)
    {
        if (!File.Exists(secondPath))
            return false;

        try
        {
            using var first = new FileStream(
                firstPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var second = new FileStream(
                secondPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (first.Length != second.Length)
                return false;

            var firstBuffer = new byte[81920];
            var secondBuffer = new byte[firstBuffer.Length];
            while (true)
            {
                // Fills the whole buffer unless the end is reached, so read is 0 only at the end
                // of the first file. Because the lengths are equal, the second file must hold the
                // same number of bytes.
                int read = first.ReadAtLeast(firstBuffer, firstBuffer.Length, throwOnEndOfStream: false);
                if (read == 0)
                    return true;

                second.ReadExactly(secondBuffer, 0, read);
                if (!firstBuffer.AsSpan(0, read).SequenceEqual(secondBuffer.AsSpan(0, read)))
                    return false;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// When stagedEntry is given, it replaces only the entry file's source and keeps the entry's
    /// destination name, so the fingerprint reflects the uploaded bytes.
    /// </summary>
    private PluginPayload BuildPayload(string assemblyPath, string? stagedEntry = null)
    {
        string entryPath = Path.GetFullPath(assemblyPath);
        string directory = Path.GetDirectoryName(entryPath) ?? primaryPluginsFolder;
        string baseName = Path.GetFileNameWithoutExtension(entryPath);
        string entryFileName = Path.GetFileName(entryPath);
        var files = new Dictionary<string, PluginSourceFile>(StringComparer.OrdinalIgnoreCase);
        var modules = new List<PluginModule>();

        AddAssemblyFiles(entryPath, entryFileName, true, files, modules);
        AddOptionalFile(Path.Combine(directory, baseName + ".deps.json"), baseName + ".deps.json", files);
        AddOptionalFile(
            Path.Combine(directory, baseName + ".runtimeconfig.json"),
            baseName + ".runtimeconfig.json",
            files);

        string dependencyManifestPath = Path.Combine(directory, baseName + ".deps.json");
        if (File.Exists(dependencyManifestPath))
        {
            foreach (string dependencyName in ReadDependencyAssemblyNames(dependencyManifestPath))
            {
                // Dependencies that cannot be resolved, that resolve to the entry assembly itself,
                // or that the host already provides are left out of the payload.
                ResolvedManifestSource? source = ResolveDependencySource(directory, dependencyName);
                if (source == null ||
                    PathsEqual(source.SourcePath, entryPath) ||
                    IsHostProvidedAssembly(source.SourcePath))
                {
                    continue;
                }

                AddAssemblyFiles(source.SourcePath, source.RelativeDestinationPath, false, files, modules);
            }
        }

        if (stagedEntry != null)
            files[entryFileName] = new PluginSourceFile(stagedEntry, entryFileName);

        PluginSourceFile[] orderedFiles = files.Values
            .OrderBy(file => file.RelativeDestinationPath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The fingerprint hashes both destination paths and file contents, so it changes when
        // either one does.
        string fingerprint = ComputeSourcesHash(orderedFiles
            .Select(file => new LoadedPluginSourceFile(file.SourcePath, file.RelativeDestinationPath)));

        return new PluginPayload(entryFileName, orderedFiles, modules.ToArray(), fingerprint);
    }
}
