/*
 * Keeps each workspace's chart layout in a dictionary that is loaded once from disk at
 * construction, and rewrites the whole set to one JSON file after every change. PutAsync and
 * DeleteAsync check the id first, then take the single-slot gate. While they hold it, they change
 * the dictionary and call PersistLockedAsync, so two file writes never overlap. Each write goes to
 * a side file that is then moved over the real one.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

public sealed partial class WorkspaceChartsStore
{
    /// <summary>
    /// One-slot semaphore that serialises every change and file write. SemaphoreSlim is used rather
    /// than lock because the protected section awaits the file write.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WorkspaceChartsStore(WelvoroConfiguration configuration, ILogger<WorkspaceChartsStore> logger, TimeProvider? time = null)
    {
        _logger = logger;
        _time = time ?? TimeProvider.System;
        _folderPath = configuration.ResolvePath(FolderName);
        // The dictionary is filled from disk before any call can run, so the limit checks in
        // PutAsync also count workspaces that were already persisted.
        _workspaces = LoadPersisted();
    }

    private string FilePath => Path.Combine(_folderPath, FileName);

    /// <summary>Stores the layout; an identical layout from the same source is reported unchanged.</summary>
    public async Task<(WorkspaceChartsRecord Record, bool Changed)> PutAsync(
        string workspaceId, WorkspaceChartsPutRequest request, CancellationToken cancellationToken)
    {
        ValidateWorkspaceId(workspaceId);
        // A null chart list is treated as empty, so such a put stores an empty layout. The size
        // checks run before the gate is taken, so an oversized request fails without waiting.
        var charts = request.Charts ?? [];
        if (charts.Count > MaxCharts)
            throw new WorkspaceChartsValidationException($"A workspace holds at most {MaxCharts} charts.");
        // The limit is compared with GetRawText().Length, which is the UTF-16 character count of
        // the chart's JSON text.
        if (charts.Any(chart => chart.GetRawText().Length > MaxIndicatorBytes))
            throw new WorkspaceChartsValidationException($"A chart, with its indicator sources, holds at most {MaxIndicatorBytes} bytes.");

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _workspaces.TryGetValue(workspaceId, out var existing);
            // A layout counts as unchanged only when Source matches and the charts' raw JSON texts
            // are equal one by one, in order. Reordering the charts, or even reformatting them,
            // counts as a change and produces a new Version.
            if (existing is not null && existing.Source == request.Source
                && existing.Charts.Select(c => c.GetRawText()).SequenceEqual(charts.Select(c => c.GetRawText())))
            {
                return (existing, false);
            }
            // The cap applies only to new ids. When MaxWorkspaces entries are stored, a put to a
            // stored id still succeeds, but a put to a new id throws.
            if (existing is null && _workspaces.Count >= MaxWorkspaces)
                throw new WorkspaceChartsValidationException($"At most {MaxWorkspaces} workspaces are kept.");

            // Each stored version is a new GUID in 32-hex-digit "N" form, which DeleteAsync
            // compares against. The charts are cloned so the stored JsonElements stay valid after
            // the request's document is gone.
            var record = new WorkspaceChartsRecord
            {
                Id = workspaceId,
                Source = request.Source,
                Version = Guid.NewGuid().ToString("N"),
                Charts = charts.Select(c => c.Clone()).ToList(),
                UpdatedAtUtc = _time.GetUtcNow()
            };
            _workspaces[workspaceId] = record;
            await PersistLockedAsync(cancellationToken).ConfigureAwait(false);
            return (record, true);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Deletes the workspace; a given version must be the stored one.</summary>
    public async Task<bool> DeleteAsync(string workspaceId, CancellationToken cancellationToken, string? version = null)
    {
        ValidateWorkspaceId(workspaceId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An unknown id returns false rather than throwing, so deleting the same workspace
            // twice is not an error.
            if (!_workspaces.TryGetValue(workspaceId, out var existing))
                return false;
            // A null version deletes whatever is stored. A given version must match the stored
            // Version exactly, by ordinal comparison, or the delete is refused and the message
            // reports the current version.
            if (version is not null && !string.Equals(version, existing.Version, StringComparison.Ordinal))
                throw new WorkspaceChartsValidationException($"Workspace '{workspaceId}' is at version '{existing.Version}', not '{version}'.");
            _workspaces.Remove(workspaceId);
            await PersistLockedAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static void ValidateWorkspaceId(string workspaceId)
    {
        // Rejects ids that are whitespace-only or longer than 128 characters, and any id
        // containing a character other than an ASCII letter, digit, '-', '_' or '.'. For example,
        // "team-1.v2" passes, while "a b" and "x/y" fail.
        if (string.IsNullOrWhiteSpace(workspaceId) || workspaceId.Length > 128
            || !workspaceId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.'))
        {
            throw new WorkspaceChartsValidationException("Workspace id must be 1-128 letters, digits, '-', '_' or '.'.");
        }
    }

    /// <summary>A workspace written by a named source is not removed by a caller that names none.</summary>
    private static bool IsProtectedSource(string? existingSource, string? ownerSource) =>
        existingSource is not null && ownerSource is null;

    private async Task PersistLockedAsync(CancellationToken cancellationToken)
    {
        // The folder is created on every write, so a deleted folder is recreated. Each write
        // serialises all workspaces, not only the one that changed.
        Directory.CreateDirectory(_folderPath);
        var json = JsonSerializer.Serialize(_workspaces.Values.ToList(), WelvoroJsonSerializerContext.Default.ListWorkspaceChartsRecord);
        // The JSON is written in full to the side file before the move, so a write that fails
        // partway leaves the previous file at FilePath intact.
        var temporary = FilePath + ".tmp";
        await File.WriteAllTextAsync(temporary, json, cancellationToken).ConfigureAwait(false);
        File.Move(temporary, FilePath, overwrite: true);
    }
}
