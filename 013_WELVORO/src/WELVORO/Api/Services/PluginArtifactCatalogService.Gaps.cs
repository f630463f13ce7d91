/*
 * Holds the published plug-in artifact catalog as one snapshot of entries, contents, roots and a
 * fingerprint, replaced whole under _publicationLock. Readers take the current snapshot reference
 * under that lock and then filter or look up without it, so one answer never mixes entries and
 * contents from different publications. Files that fail to parse are logged once per content hash
 * through _entryPathCache, and a file that cannot be read during a refresh can keep its previously
 * published entry and content. Path helpers turn backslashes into slashes and compare folders
 * without regard to case.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>The document kind under which trading-system definitions are catalogued.</summary>
internal static class TradingSystemDocument
{
    public const string DocumentKind = "trading-system";
}

public sealed partial class PluginArtifactCatalogService
{
    /// <summary>
    /// The set compares names ignoring case, so "Bin" or "OBJ" match as well.
    /// </summary>
    private static readonly HashSet<string> ExcludedDirectoryNames = new(StringComparer.OrdinalIgnoreCase) { "bin", "obj", ".git" };

    private readonly object _sync = new();
    private readonly object _publicationLock = new();
    /// <summary>
    /// Starts as the empty snapshot, so GetCatalog and TryGetContent find nothing until another
    /// snapshot replaces it.
    /// </summary>
    private CatalogSnapshot _publication = CatalogSnapshot.Empty;
    // Artifacts found invalid, by full path, with the hash of the content that failed, so each
    // broken version is reported once.
    private readonly ConcurrentDictionary<string, string> _entryPathCache = new(StringComparer.OrdinalIgnoreCase);

    public PluginArtifactCatalogService(PluginSettingsStore settingsStore, ILogger<PluginArtifactCatalogService> logger)
    {
        _settingsStore = settingsStore;
        _logger = logger;
    }

    /// <summary>The published artifacts; those under the plug-in's own folder when a plug-in id is given.</summary>
    public IReadOnlyList<PluginArtifactCatalogEntry> GetCatalog(string? pluginId)
    {
        CatalogSnapshot publication;
        // Only the reference is read under the lock; the filtering below runs outside it on the
        // snapshot taken here.
        lock (_publicationLock)
            publication = _publication;
        if (string.IsNullOrWhiteSpace(pluginId))
            return publication.Entries;
        // Relative paths use forward slashes, so the trailing slash limits the match to that
        // plug-in's folder: id "alpha" matches "alpha/x.json" but not "alphabet/x.json".
        // Surrounding spaces in the id are trimmed first.
        var prefix = pluginId.Trim() + "/";
        // A new list is built on each call; a blank id instead returns the snapshot's own list.
        return publication.Entries.Where(entry => entry.RelativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>The published content of an artifact, by its id.</summary>
    public bool TryGetContent(string artifactId, out string content)
    {
        lock (_publicationLock)
        {
            if (_publication.Contents.TryGetValue(artifactId, out var found))
            {
                content = found;
                return true;
            }
        }

        // On a miss the out value is the empty string, not null.
        content = string.Empty;
        return false;
    }

    /// <summary>True for a path that a catalog refresh would read as an artifact.</summary>
    public static bool IsPotentialArtifactPath(string path) => IsSupportedArtifact(ToCanonicalRelativePath(path), out _);

    private void HandleInvalidArtifact(string path, string fullPath, string? content, JsonException exception)
    {
        // A null content hashes as the empty string. Because the stored hash follows the content,
        // a broken file is warned about again after each edit that leaves it broken, but not on
        // every refresh in between.
        var contentHash = StableHash(content ?? string.Empty);
        if (_entryPathCache.TryGetValue(fullPath, out var reported) && reported == contentHash)
            return;
        _entryPathCache[fullPath] = contentHash;
        _logger.LogWarning(exception, "Skipping invalid plugin artifact {Path}", path);
    }

    /// <summary>A file that cannot be read right now keeps its last published entry and content.</summary>
    private static void HandleTemporarilyUnreadableArtifact(
        CatalogSnapshot previous,
        Dictionary<string, PluginArtifactCatalogEntry> snapshot,
        Dictionary<string, string> contentSnapshot,
        string id,
        string relativePath,
        int priority,
        string folder)
    {
        // The previous entry is carried over only if it had this id, still had its content, sat at
        // the same relative path and came from a folder that is still among the previous roots;
        // otherwise the file is simply absent from the new snapshot.
        var entry = previous.Entries.FirstOrDefault(candidate => candidate.Id == id);
        if (entry is null || !previous.Contents.TryGetValue(id, out var content)
            || !string.Equals(entry.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase)
            || !previous.Roots.Contains(folder, StringComparer.OrdinalIgnoreCase))
            return;
        // Every field is copied from the previous entry except RootPriority, which takes the
        // priority passed in for the current scan.
        snapshot[id] = new PluginArtifactCatalogEntry
        {
            Id = entry.Id,
            Kind = entry.Kind,
            Name = entry.Name,
            RelativePath = entry.RelativePath,
            RootPriority = priority,
            ContentHash = entry.ContentHash,
            SizeBytes = entry.SizeBytes,
            LastWriteTimeUtc = entry.LastWriteTimeUtc
        };
        contentSnapshot[id] = content;
    }

    /// <summary>
    /// A blank folder becomes the empty string, which IsInsideFolder treats as containing nothing;
    /// others become full paths without a trailing separator.
    /// </summary>
    private static string NormalizeFolder(string? folder) =>
        string.IsNullOrWhiteSpace(folder) ? string.Empty : Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

    private static bool IsInsideFolder(string path, string folder)
    {
        if (string.IsNullOrEmpty(folder))
            return false;
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // The folder itself matches, and so does anything below it; appending the separator keeps
        // "/data/plugins2" from counting as inside "/data/plugins". Case is ignored.
        return fullPath.Equals(folder, StringComparison.OrdinalIgnoreCase)
            || fullPath.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Backslashes become forward slashes, so Windows-style and slash-separated relative paths
    /// compare the same.
    /// </summary>
    private static string ToCanonicalRelativePath(string path) => path.Replace('\\', '/');

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes; the same text always gives the same 64-character
    /// value.
    /// </summary>
    private static string StableHash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    private static bool ContainsSegment(string[] parts, string segment) =>
        parts.Any(part => part.Equals(segment, StringComparison.OrdinalIgnoreCase));

    /// <summary>The document's own name, or its file name without the .json extension.</summary>
    private static string ReadName(JsonElement root, string relativePath) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(name.GetString())
            ? name.GetString()!
            : Path.GetFileNameWithoutExtension(relativePath);

    /// <summary>
    /// One publication: the entries, each entry's content by id, the root folders scanned and a
    /// fingerprint string.
    /// </summary>
    private sealed record CatalogSnapshot(
        IReadOnlyList<PluginArtifactCatalogEntry> Entries,
        IReadOnlyDictionary<string, string> Contents,
        IReadOnlyList<string> Roots,
        string Fingerprint)
    {
        /// <summary>
        /// The starting publication: no entries, no contents, no roots and an empty fingerprint.
        /// </summary>
        public static readonly CatalogSnapshot Empty = new([], new Dictionary<string, string>(), [], string.Empty);
    }

    private sealed record ArtifactContent(string Content, long Length, DateTime LastWriteTimeUtc);
}
