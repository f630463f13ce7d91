using System.Text.Json.Serialization;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// A job handed to a remote worker: its local and remote ids, the worker, the request it was
/// started with, and the progress the tracker last read from the worker. It is stored whole in
/// the remote-job envelope database.
/// </summary>
public sealed class RemoteJobInfo
{
    public string LocalJobId { get; init; } = string.Empty;
    public string RemoteJobId { get; init; } = string.Empty;
    public string JobType { get; init; } = string.Empty;
    public string WorkerName { get; init; } = string.Empty;
    public DateTime StartedAt { get; init; } = DateTime.UtcNow;

    [JsonInclude]
    public BacktestRequest? BacktestRequest { get; private set; }

    [JsonInclude]
    public OptimizationRequest? OptimizationRequest { get; private set; }

    public bool PluginGenerationsPrepared { get; set; }
    public List<LoadedPluginSourcePayload>? CapturedPluginPayloads { get; set; }
    public RemoteJobStatus Status { get; set; }
    public double ProgressPercent { get; set; }
    public long ProcessedBars { get; set; }
    public long TotalBars { get; set; }
    public int CompletedBacktests { get; set; }
    public int TotalCombinations { get; set; }
    public Dictionary<string, object>? BestParameters { get; set; }
    public double? BestMetricValue { get; set; }
    public OptimizationBacktestResultDto? BestBacktest { get; set; }
    public GeneticGenerationDiagnostics? LatestGenerationDiagnostics { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? Error { get; set; }
    public JobFailureClassification? FailureClassification { get; set; }
    public int DownloadAttemptCount { get; set; }
    public DateTime? NextDownloadAttemptUtc { get; set; }
    public string? LastDownloadError { get; set; }
    public int ConnectivityAttemptCount { get; set; }
    public DateTime? NextConnectivityAttemptUtc { get; set; }
    public string? LastConnectivityError { get; set; }
    public RemoteJobStatus? StatusBeforeOwnershipConflict { get; set; }

    /// <summary>A null request leaves the one already held.</summary>
    public void SetRequest(BacktestRequest? request)
    {
        if (request is not null)
            BacktestRequest = request;
    }

    public void SetRequest(OptimizationRequest? request)
    {
        if (request is not null)
            OptimizationRequest = request;
    }
}
