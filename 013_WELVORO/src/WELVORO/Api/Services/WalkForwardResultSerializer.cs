/*
 * Recovers Walk-Forward jobs that were left unfinished on disk by a restart.
 * RecoverInterruptedJobs goes through each job directory under the jobs root and takes a
 * cross-process lease named after that directory. It then reads result.json through Load and
 * rewrites any Queued or Running job as a Failed snapshot, built by CreateFailedSnapshot and
 * written by SaveAsync. Load checks that the file parses and that its Id matches the directory
 * name, then runs the evidence and window checks. A missing or invalid result file throws and ends
 * the whole pass.
 */
using System.Linq;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Concurrency;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// File representation of Walk-Forward jobs. Restart recovery marks interrupted jobs explicitly
/// as failed instead of fabricating a completed or successful result.
/// </summary>
public sealed partial class WalkForwardResultSerializer
{
    /// <summary>
    /// Root folder with one subdirectory per job; the subdirectory name is the job id that Load
    /// expects to find inside result.json.
    /// </summary>
    private readonly string _jobsDirectory;
    private readonly string _executionLeaseDirectory;
    private readonly ILogger<WalkForwardResultSerializer> _logger;

    public int RecoverInterruptedJobs()
    {
        if (!Directory.Exists(_jobsDirectory)) return 0;
        var recovered = 0;
        foreach (var directory in Directory.EnumerateDirectories(_jobsDirectory))
        {
            var id = Path.GetFileName(directory);
            // The lease is held until the end of this loop iteration, so the read and rewrite
            // below happen under it; a null lease means the lock could not be taken, and that job
            // is skipped.
            using var _ = CrossProcessFileLock.TryAcquire(ExecutionLeaseFolder, WelvoroDomainLocks.WalkForwardJobPrefix + id);
            if (_ is null) continue;
            var resultPath = Path.Combine(directory, "result.json");
            // A job directory without result.json is treated as invalid data and stops recovery
            // for every remaining job.
            if (!File.Exists(resultPath))
                throw new InvalidDataException($"Walk-Forward job directory '{directory}' has no result file.");
            var checkpoint = Load(File.ReadAllText(resultPath), id, resultPath);
            // Only jobs still marked Queued or Running are rewritten; a job with any other status
            // is left as stored.
            if (checkpoint.Status != WalkForwardJobStatus.Queued.ToString() &&
                checkpoint.Status != WalkForwardJobStatus.Running.ToString()) continue;
            var completedAt = DateTime.UtcNow;
            var interrupted = CreateFailedSnapshot(
                checkpoint,
                completedAt,
                "The result was completed or cancelled before restart." );
            // Blocks on the save so that the Failed snapshot is written before the lease is
            // released at the end of the iteration.
            SaveAsync(interrupted).GetAwaiter().GetResult();
            recovered++;
        }
        return recovered;
    }

    /// <summary>
    /// expectedId is the directory name; path appears only in the corrupt-file message.
    /// </summary>
    private static WalkForwardResultResponse Load(string json, string expectedId, string path)
    {
        WalkForwardResultResponse result;
        try
        {
            // A null result throws inside the try, but the catch filter matches only JsonException
            // and NotSupportedException, so the empty-file error passes through unwrapped.
            result = WelvoroJsonSerializer.Deserialize<WalkForwardResultResponse>(json, SerializerOptions)
                ?? throw new InvalidDataException($"Walk-Forward result file '{expectedId}' is empty.");
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            throw new InvalidDataException($"Walk-Forward result file '{path}' is corrupt.", exception);
        }
        // The comparison is ordinal, so an Id that differs only in case, such as abc against ABC,
        // is rejected.
        if (!string.Equals(result.Id, expectedId, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Walk-Forward result file claims identifier '{result.Id}' instead of '{expectedId}'.");
        }
        ValidateEvidence(result);
        ValidateWindows(result);
        return result;
    }

    /// <summary>
    /// Copies every field of source except Status, CompletedAt and Error; list properties are
    /// rebuilt with ToList and windows go through WalkForwardService.CloneWindow, so the snapshot
    /// does not share those list objects with source.
    /// </summary>
    private static WalkForwardResultResponse CreateFailedSnapshot(WalkForwardResultResponse source, DateTime completedAt, string error)
        => new()
        {
            Id = source.Id,
            Status = WalkForwardJobStatus.Failed.ToString(),
            Request = source.Request,
            StartedAt = source.StartedAt,
            CompletedAt = completedAt,
            Error = error,
            Algorithm = source.Algorithm,
            Instruments = source.Instruments.ToList(),
            PrimaryInstrumentId = source.PrimaryInstrumentId,
            ExecutionAccounts = source.ExecutionAccounts.ToList(),
            MarginSchedules = source.MarginSchedules.ToList(),
            PortfolioReportingCurrency = source.PortfolioReportingCurrency,
            CurrencyConversionRoutes = source.CurrencyConversionRoutes.ToList(),
            PurgeGapDays = source.PurgeGapDays,
            InnerValidation = source.InnerValidation,
            MinimumInSampleTrades = source.MinimumInSampleTrades,
            AnalysisStartDate = source.AnalysisStartDate,
            AnalysisEndDate = source.AnalysisEndDate,
            Mode = source.Mode,
            TargetMetric = source.TargetMetric,
            OptimizationStrategy = source.OptimizationStrategy,
            TotalWindows = source.TotalWindows,
            CompletedWindows = source.CompletedWindows,
            FailedWindows = source.FailedWindows,
            Windows = source.Windows.Select(WalkForwardService.CloneWindow).ToList(),
            Warnings = source.Warnings.ToList(),
            DeepLinkUrl = source.DeepLinkUrl,
            AverageInSampleMetric = source.AverageInSampleMetric,
            AverageOutOfSampleMetric = source.AverageOutOfSampleMetric,
            RobustnessScore = source.RobustnessScore,
            WorstOutOfSampleMetric = source.WorstOutOfSampleMetric,
            BestOutOfSampleMetric = source.BestOutOfSampleMetric,
            MetricDegradationPercent = source.MetricDegradationPercent,
            StitchedOutOfSampleReturnPct = source.StitchedOutOfSampleReturnPct,
            BatchId = source.BatchId,
            BatchName = source.BatchName,
        };
}
