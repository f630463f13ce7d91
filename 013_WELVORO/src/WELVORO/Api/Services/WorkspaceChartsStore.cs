/*
 * Keeps chart workspaces in memory, keyed by workspace id, and stores them as a JSON list in a
 * file. LoadPersisted rebuilds the dictionary from that file. RemoveAsync deletes an entry only
 * when the caller's source is allowed. It holds _gate while it changes the dictionary and rewrites
 * the file through PersistLockedAsync, so removals and persistence do not interleave.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// Persists chart workspaces, including their indicator sources.
/// </summary>
public sealed partial class WorkspaceChartsStore
{
    public const string FolderName = "workspace-charts";
    public const string FileName = "workspaces.json";
    public const int MaxWorkspaces = 200;
    public const int MaxCharts = 64;
    public const int MaxIndicatorBytes = 65_536;

    private readonly ILogger<WorkspaceChartsStore> _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Ordinal comparison makes workspace ids case-sensitive, so "A" and "a" are separate
    /// workspaces.
    /// </summary>
    private readonly Dictionary<string, WorkspaceChartsRecord> _workspaces = new(StringComparer.Ordinal);
    private readonly string _folderPath;

    /// Loads the persisted workspaces; a missing or unreadable file starts
    /// the store empty.
    private Dictionary<string, WorkspaceChartsRecord> LoadPersisted()
    {
        var loaded = new Dictionary<string, WorkspaceChartsRecord>(StringComparer.Ordinal);
        if (File.Exists(FilePath))
        {
            try
            {
                var records = JsonSerializer.Deserialize(
                    File.ReadAllText(FilePath),
                    WelvoroJsonSerializerContext.Default.ListWorkspaceChartsRecord) ?? [];
                foreach (var record in records)
                {
                    // Records with a null or empty id are dropped. When two records share an id,
                    // the later one in the list wins.
                    if (!string.IsNullOrEmpty(record.Id))
                        loaded[record.Id] = record;
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // Only JSON, I/O and access errors are caught, and all of them arise before the
                // loop runs, so the store starts empty. Other exception types propagate to the
                // caller.
                _logger.LogError(ex, "Could not load persisted workspace-chart sources from {Path}", FilePath);
            }
        }
        return loaded;
    }

    public async Task<bool> RemoveAsync(
        string workspaceId, string? ownerSource, CancellationToken cancellationToken)
    {
        // The id is validated before waiting on the gate, so bad input fails without taking the
        // lock.
        ValidateWorkspaceId(workspaceId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The method returns false when the id is unknown or IsProtectedSource rejects the
            // pair. When ownerSource is non-null, it must also equal the stored source. For
            // example, "a" against a stored "b" fails. A null ownerSource skips that equality
            // check.
            if (!_workspaces.TryGetValue(workspaceId, out var existing)
                || IsProtectedSource(existing.Source, ownerSource)
                || (ownerSource is not null
                    && !string.Equals(ownerSource, existing.Source, StringComparison.Ordinal)))
            {
                return false;
            }
            _workspaces.Remove(workspaceId);
            await PersistLockedAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            // Releasing in finally frees the gate even if persistence throws or the call is
            // cancelled.
            _gate.Release();
        }
    }
}
