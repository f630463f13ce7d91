/*
 * Saves, lists and reads factor-risk runs as one JSON file per run in a "factor-risk-runs" folder
 * under the configured data folder. Saving loads the stored snapshot for the factor set and copies
 * its model, asset sources and research inputs into a new run. It fingerprints the snapshot's JSON
 * with Sha256 and writes the run under its Id once the size check passes. Listing reads every file
 * in the folder, sorts the runs newest first and returns summaries. Reading one run first checks
 * that the id is a bare file name. All paths share one set of serializer options, so every file is
 * written and read the same way.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.Risk;

namespace WELVORO.Api.Services;

/// <summary>
/// The saved factor-risk runs: each is <c>&lt;data folder&gt;/factor-risk-runs/&lt;id&gt;.json</c>,
/// made from a stored snapshot (the resolved factor set) and fingerprinted by its JSON.
/// </summary>
public sealed partial class FactorRiskRunService
{
    /// <summary>
    /// Used when the caller gives no limit; MaxListLimit is the largest limit accepted.
    /// </summary>
    private const int DefaultListLimit = 100;
    private const int MaxListLimit = 500;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. The same options serialize the
    /// fingerprinted snapshot, write run files and read them back, so a given snapshot always gives
    /// the same fingerprint.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public FactorRiskRunService(FactorRiskSnapshotStore snapshotStore, WelvoroConfiguration configuration,
        FactorRiskBenchmarkService? benchmarkService = null)
    {
        _snapshotStore = snapshotStore;
        _benchmarkService = benchmarkService;
        // With no DataFolder the path is just "factor-risk-runs", resolved against the process's
        // current directory.
        _dataRoot = Path.Combine(configuration.DataFolder ?? string.Empty, "factor-risk-runs");
    }

    public async Task<FactorRiskSavedRun> SaveOpenPositionRunAsync(string? factorSetId, string? snapshotId, string? name, CancellationToken ct)
    {
        // A missing or blank factorSetId is rejected before any store access.
        if (string.IsNullOrWhiteSpace(factorSetId))
            throw new FactorRiskException(FactorRiskErrorCodes.FactorSetInvalid, "factorSetId is required.");
        // A null name passes here. A name over 200 characters or containing any control character
        // is rejected. A whitespace-only name passes too and is replaced by factorSetId below.
        if (name is not null && (name.Length > 200 || name.Any(char.IsControl)))
            throw new FactorRiskException(FactorRiskErrorCodes.FactorRiskRunInvalidName, "The run name is invalid.");
        FactorRiskStoredSnapshot snapshot;
        try
        {
            // Only the store's not-found code is turned into FactorSetNotFound, so callers see a
            // missing factor set; every other store error propagates unchanged.
            snapshot = await _snapshotStore.LoadAsync(factorSetId, ct).ConfigureAwait(false);
        }
        catch (FactorRiskException ex) when (ex.Code == FactorRiskErrorCodes.FactorDataNotFound)
        {
            throw new FactorRiskException(FactorRiskErrorCodes.FactorSetNotFound, ex.Message);
        }
        // A blank name falls back to factorSetId and a null snapshotId to factorSetId. The run
        // counts as Research exactly when the snapshot carries a research request, otherwise as
        // Holdings.
        var run = new FactorRiskSavedRun
        {
            Name = string.IsNullOrWhiteSpace(name) ? factorSetId : name.Trim(),
            CreatedAtUtc = DateTimeOffset.UtcNow,
            SnapshotId = snapshotId ?? factorSetId,
            SourceKind = snapshot.ResearchRequest is null ? RiskRunSourceKinds.Holdings : RiskRunSourceKinds.Research,
            SourceFingerprint = Sha256(JsonSerializer.SerializeToElement(snapshot, Options)),
            Model = snapshot.UniverseRequest,
            AssetSources = snapshot.UniverseAssetSources,
            ResearchRequest = snapshot.ResearchRequest,
            ResearchValuation = snapshot.ResearchValuation
        };
        // The size check runs before the folder or file is touched, so an oversized run leaves
        // nothing on disk.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(run, Options);
        if (bytes.Length > MaxSerializedBytes)
            throw new FactorRiskException(FactorRiskErrorCodes.InvalidRequest, "The run is too large to save.");
        Directory.CreateDirectory(_dataRoot);
        // The file is named by the run's Id; a file with the same name is overwritten.
        await File.WriteAllBytesAsync(RunPath(run.Id), bytes, ct).ConfigureAwait(false);
        return run;
    }

    public async Task<FactorRiskRunListResponse> ListRunsAsync(int? limit, CancellationToken ct)
    {
        // Example: a null limit gives 100, and 0 or 501 throw ArgumentOutOfRangeException.
        var take = limit ?? DefaultListLimit;
        if (take is < 1 or > MaxListLimit)
            throw new ArgumentOutOfRangeException(nameof(limit), $"limit must be between 1 and {MaxListLimit}.");
        // Until the first save the folder does not exist, and listing returns an empty response.
        if (!Directory.Exists(_dataRoot))
            return new FactorRiskRunListResponse();
        var runs = new List<FactorRiskSavedRun>();
        // Every run file is read in full before sorting, because the order comes from CreatedAtUtc
        // and not from file names; any file that fails to read makes the whole list call throw.
        foreach (var path in Directory.EnumerateFiles(_dataRoot, "*.json"))
            runs.Add(await ReadAsync(path, ct).ConfigureAwait(false));
        return new FactorRiskRunListResponse
        {
            Runs = runs.OrderByDescending(run => run.CreatedAtUtc).Take(take).Select(run => new FactorRiskRunSummary
            {
                RunId = run.Id,
                Name = run.Name,
                CreatedAtUtc = run.CreatedAtUtc,
                SourceKind = run.SourceKind,
                SnapshotId = run.SnapshotId
            }).ToList()
        };
    }

    public async Task<FactorRiskSavedRun> GetRunAsync(string id, CancellationToken ct)
    {
        // Blank ids, ids with any invalid file-name character (path separators among them) and "."
        // or ".." are refused, so the id always names one file directly inside the runs folder.
        if (string.IsNullOrWhiteSpace(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id is "." or "..")
            throw new FactorRiskException(FactorRiskErrorCodes.InvalidRequest, "The run id is invalid.");
        var path = RunPath(id);
        // Checking first gives the run-not-found code instead of a file-system exception.
        if (!File.Exists(path))
            throw new FactorRiskException(FactorRiskErrorCodes.FactorRiskRunNotFound, $"Factor-risk run '{id}' was not found.");
        return await ReadAsync(path, ct).ConfigureAwait(false);
    }

    private string RunPath(string id) => Path.Combine(_dataRoot, id + ".json");

    private static async Task<FactorRiskSavedRun> ReadAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        // A file whose JSON is the literal null deserializes to null and is reported as
        // InvalidDataException.
        return await JsonSerializer.DeserializeAsync<FactorRiskSavedRun>(stream, Options, ct).ConfigureAwait(false)
            ?? throw new InvalidDataException("A saved factor-risk run file is empty.");
    }
}
