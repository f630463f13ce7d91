/*
 * Builds a read-only catalog of JSON plugin artifacts from the watched folders in the plugin
 * settings and publishes it as one snapshot. Refresh builds a new snapshot from the current one
 * and swaps it in. It reports a change only when the fingerprint over entry ids and content hashes
 * differs. BuildSnapshot walks each watched folder in priority order through
 * EnumerateArtifactFiles, classifies paths with IsSupportedArtifact and reads each file through
 * ReadVerifiedFile. Read failures are routed to separate handlers, so one bad file does not stop
 * the scan.
 */
using System.Text.Json;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class PluginArtifactCatalogService
{
    /// <summary>
    /// Kind strings stored on catalog entries; they also feed into each entry's id hash, so
    /// renaming one changes every id of that kind.
    /// </summary>
    public const string ChartTemplateKind = "chart-template";
    public const string WorkspaceTemplateKind = "workspace-template";
    public const string ScreenerTemplateKind = "screener-template";
    public const string UiCommandKind = "ui-command";
    public const string TradingSystemGuideKind = "trading-system-guide";

    /// <summary>
    /// 16 MiB, that is 16 × 1024 × 1024 = 16,777,216 bytes; larger files are listed by size only
    /// and never read.
    /// </summary>
    private const long MaximumArtifactBytes = 16L * 1024 * 1024;

    private readonly PluginSettingsStore _settingsStore;
    private readonly ILogger<PluginArtifactCatalogService> _logger;

    public bool Refresh()
    {
        // _sync keeps two Refresh calls from building at once, while _publicationLock is held only
        // briefly to read or swap the snapshot, not during the slow scan.
        lock (_sync)
        {
            CatalogSnapshot current;
            lock (_publicationLock)
            {
                current = _publication;
            }

            var publication = BuildSnapshot(current);
            lock (_publicationLock)
            {
                // Ordinal comparison of fingerprints: equal content under the same ids yields
                // false even though a new snapshot object is still published.
                var changed = !string.Equals(
                    _publication.Fingerprint,
                    publication.Fingerprint,
                    StringComparison.Ordinal);
                _publication = publication;
                return changed;
            }
        }
    }

    private CatalogSnapshot BuildSnapshot(CatalogSnapshot previous)
    {
        var settings = _settingsStore.Get();
        var snapshot = new Dictionary<string, WELVORO.Api.Models.PluginArtifactCatalogEntry>(StringComparer.OrdinalIgnoreCase);
        var contentSnapshot = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var currentPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var shadowCopyFolder = NormalizeFolder(settings.ShadowCopyFolder);
        // The loop index doubles as RootPriority, so folder 0 has the highest precedence.
        for (var priority = 0; priority < settings.WatchedFolders.Count; priority++)
        {
            var folder = NormalizeFolder(settings.WatchedFolders[priority]);
            if (!Directory.Exists(folder))
                continue;

            // A watched folder lying inside the shadow-copy folder is skipped whole, so copies
            // made there are never catalogued.
            if (IsInsideFolder(folder, shadowCopyFolder))
                continue;

            foreach (var path in EnumerateArtifactFiles(folder, shadowCopyFolder))
            {
                var fullPath = Path.GetFullPath(path);
                // Every enumerated file is recorded, supported or not, so the cache pruning after
                // the loop only drops paths that no longer exist.
                currentPaths.Add(fullPath);
                var relativePath = ToCanonicalRelativePath(Path.GetRelativePath(folder, path));
                if (!IsSupportedArtifact(relativePath, out var kind))
                    continue;

                // The id ignores which root the file came from, so Charts/a.json in root 0 and
                // charts/A.json in root 1 give the same id; the ContainsKey check then keeps the
                // root 0 copy.
                var id = StableHash(kind + "\0" + relativePath.ToLowerInvariant());
                if (snapshot.ContainsKey(id))
                    continue;

                ArtifactContent? verifiedFile = null;
                try
                {
                    verifiedFile = ReadVerifiedFile(path);
                    // ReadVerifiedFile returns empty content for oversized files, so this check
                    // must come before parsing.
                    if (verifiedFile.Length > MaximumArtifactBytes)
                    {
                        _logger.LogWarning(
                            "Skipping oversized plugin artifact {Path}; the limit is {MaximumBytes} bytes",
                            path,
                            MaximumArtifactBytes);
                        continue;
                    }

                    // Parsing checks that the content is valid JSON and supplies the name; the
                    // document is disposed when the entry is built.
                    using var document = JsonDocument.Parse(verifiedFile.Content);
                    _entryPathCache.TryRemove(fullPath, out _);
                    snapshot[id] = new WELVORO.Api.Models.PluginArtifactCatalogEntry
                    {
                        Id = id,
                        Kind = kind,
                        Name = ReadName(document.RootElement, relativePath),
                        RelativePath = relativePath,
                        RootPriority = priority,
                        ContentHash = StableHash(verifiedFile.Content),
                        SizeBytes = verifiedFile.Length,
                        LastWriteTimeUtc = verifiedFile.LastWriteTimeUtc,
                    };
                    contentSnapshot[id] = verifiedFile.Content;
                }
                catch (JsonException exception)
                {
                    // A JsonException can only come from Parse here, after verifiedFile was
                    // assigned.
                    HandleInvalidArtifact(path, fullPath, verifiedFile?.Content, exception);
                }
                catch (IOException exception)
                {
                    _logger.LogDebug(exception, "Skipping changing plugin artifact {Path}", path);
                    // IOException covers both transient locks and the content-changed or NUL
                    // checks in ReadVerifiedFile; the previous snapshot is handed over with the
                    // target dictionaries.
                    HandleTemporarilyUnreadableArtifact(
                        previous,
                        snapshot,
                        contentSnapshot,
                        id,
                        relativePath,
                        priority,
                        folder);
                }
                catch (UnauthorizedAccessException exception)
                {
                    _logger.LogWarning(
                        exception,
                        "Skipping unreadable plugin artifact {Path}",
                        path);
                }
            }
        }

        foreach (var cachedPath in _entryPathCache.Keys)
        {
            if (currentPaths.Contains(cachedPath))
                continue;

            _entryPathCache.TryRemove(cachedPath, out _);
        }

        // Ordering by kind, name, then path makes the fingerprint independent of folder walk
        // order.
        var entries = snapshot.Values
            .OrderBy(document => document.Kind, StringComparer.OrdinalIgnoreCase)
            .ThenBy(document => document.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(document => document.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Only ids and content hashes are included, so a touched file with identical content does
        // not count as a change.
        var fingerprint = StableHash(string.Join(
            "\0",
            entries.Select(document => document.Id + "\0" + document.ContentHash)));
        // Roots include watched folders that do not exist or were skipped during the scan.
        var roots = settings.WatchedFolders
            .Select(NormalizeFolder)
            .ToArray();
        return new CatalogSnapshot(
            entries,
            contentSnapshot,
            roots,
            fingerprint);
    }

    /// <summary>
    /// Rules are tried in a fixed order and the first match wins: Charts/x.guide.json becomes a
    /// guide, and TradingSystems/Guides/x.json becomes a trading system.
    /// </summary>
    private static bool IsSupportedArtifact(string relativePath, out string kind)
    {
        kind = string.Empty;
        if (string.IsNullOrWhiteSpace(relativePath))
            return false;

        // Only .json files qualify, whatever folder they sit in.
        if (!relativePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            return false;

        // Backslashes are converted so that segment matching works for Windows-style relative
        // paths too.
        var normalized = relativePath.Replace('\\', '/');
        var fileName = Path.GetFileName(normalized);
        var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (fileName.EndsWith(".tradingsystem.json", StringComparison.OrdinalIgnoreCase)
            || ContainsSegment(parts, "TradingSystems"))
        {
            kind = TradingSystemDocument.DocumentKind;
            return true;
        }

        if (fileName.EndsWith(".guide.json", StringComparison.OrdinalIgnoreCase)
            || ContainsSegment(parts, "Guides")
            || ContainsSegment(parts, "TradingSystemGuides"))
        {
            kind = TradingSystemGuideKind;
            return true;
        }

        if (ContainsSegment(parts, "ChartTemplates")
            || ContainsSegment(parts, "Charts")
            || fileName.Contains(ChartTemplateKind, StringComparison.OrdinalIgnoreCase))
        {
            kind = ChartTemplateKind;
            return true;
        }

        if (ContainsSegment(parts, "WorkspaceTemplates")
            || ContainsSegment(parts, "Workspaces")
            || fileName.Contains(WorkspaceTemplateKind, StringComparison.OrdinalIgnoreCase))
        {
            kind = WorkspaceTemplateKind;
            return true;
        }

        if (fileName.EndsWith(".screener.json", StringComparison.OrdinalIgnoreCase)
            || ContainsSegment(parts, "ScreenerTemplates"))
        {
            kind = ScreenerTemplateKind;
            return true;
        }

        return false;
    }

    private static ArtifactContent ReadVerifiedFile(string path)
    {
        var before = new FileInfo(path);
        // The size is checked from metadata before opening, so an oversized file is never read
        // into memory.
        if (before.Length > MaximumArtifactBytes)
        {
            return new ArtifactContent(
                string.Empty,
                before.Length,
                before.LastWriteTimeUtc);
        }

        // The share flags let other processes keep writing or deleting the file while it is read;
        // such a change is caught by the before/after comparison.
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        // The BOM is detected when present; otherwise UTF-8 is assumed.
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true);
        var content = reader.ReadToEnd();
        var after = new FileInfo(path);
        // A change in length or write time means the text may be a torn read, so an IOException is
        // raised for the caller's transient-failure path.
        if (before.Length != after.Length
            || before.LastWriteTimeUtc != after.LastWriteTimeUtc)
        {
            throw new IOException(
                "The plugin artifact changed while it was being analyzed: " + path);
        }

        if (content.AsSpan().Contains('\0'))
            throw new IOException("Plugin artifact contains invalid NUL bytes: " + path);

        // The returned length is the on-disk byte count from FileInfo, not the character count of
        // the string.
        return new ArtifactContent(
            content,
            after.Length,
            after.LastWriteTimeUtc);
    }

    /// <summary>
    /// Performs a lazy depth-first walk using an explicit stack; files of a directory are yielded
    /// before its subdirectories are listed, and the last child pushed is visited first.
    /// </summary>
    private IEnumerable<string> EnumerateArtifactFiles(string root, string excludedFolder)
    {
        var pending = new Stack<string>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            // Also checked on pop, so a root that is itself under the excluded folder yields
            // nothing.
            if (IsInsideFolder(directory, excludedFolder))
                continue;

            string[] files;
            try
            {
                files = Directory.GetFiles(directory, "*", SearchOption.TopDirectoryOnly);
            }
            catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(
                    exception,
                    "Skipping unreadable plugin artifact directory {Directory}",
                    directory);
                // An unreadable directory contributes neither files nor subdirectories.
                continue;
            }

            foreach (var file in files)
                yield return file;

            string[] children;
            try
            {
                children = Directory.GetDirectories(directory, "*", SearchOption.TopDirectoryOnly);
            }
            catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(
                    exception,
                    "Skipping unreadable plugin artifact subdirectories {Directory}",
                    directory);
                // Files of this directory were already yielded; only its subdirectories are lost.
                continue;
            }

            foreach (var child in children)
            {
                try
                {
                    var info = new DirectoryInfo(child);
                    // Reparse points such as symbolic links and junctions are not followed, which
                    // prevents cycles and walks outside the root.
                    if (ExcludedDirectoryNames.Contains(info.Name) ||
                        info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                        continue;

                    if (IsInsideFolder(child, excludedFolder))
                        continue;

                    pending.Push(child);
                }
                catch (Exception exception)
                when (exception is IOException
                    or UnauthorizedAccessException)
                {
                    // A child whose attributes cannot be read is skipped, and its siblings are
                    // still processed.
                    _logger.LogDebug(
                        exception,
                        "Skipping unreadable plugin artifact directory {Directory}",
                        child);
                }
            }
        }
    }
}
