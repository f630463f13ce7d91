using System.Collections.Concurrent;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Optimization.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// The serializer's job folders under the data
/// folder's portfolio-ctrader-optimization folder (the status in siic_optimization_result.json,
/// the recorded request in request.json, the combined result in result.json), and the folder each
/// loaded run was read from.
/// </summary>
public sealed partial class PortfolioCTraderOptimizationResultSerializer
{
    private readonly ConcurrentDictionary<string, string> _loadedFolders = new(StringComparer.Ordinal);

    public PortfolioCTraderOptimizationResultSerializer(string dataFolder, ILogger<PortfolioCTraderOptimizationResultSerializer> logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        _storageDirectory = Path.Combine(dataFolder, "portfolio-ctrader-optimization");
        _logger = logger;
    }

    private const string StatusFile = "siic_optimization_result.json";
    private const string RequestFile = "request.json";
    private const string ResultFile = "result.json";

    /// <summary>The folder a job was loaded from, else its id under the storage folder; an id that is no plain name is refused.</summary>
    public string GetJobFolder(string jobId)
    {
        if (_loadedFolders.TryGetValue(jobId, out var loaded))
            return loaded;
        if (!IsPlainName(jobId))
            throw new ArgumentException("The cTrader optimization id " + jobId + " is not a valid name.", nameof(jobId));
        return Path.Combine(_storageDirectory, jobId);
    }

    /// <summary>
    /// Writes the request, the result (when there is one) and then the status, each through a
    /// temporary file; the status carries the result's return and drawdown only when it completed.
    /// </summary>
    public async Task SaveAsync(string jobId, PortfolioCTraderOptimizationRecordedRequest request, PortfolioCTraderOptimizationResult? result,
        PortfolioJobStatus status, DateTime startedAtUtc, DateTime? completedAtUtc, int completedStrategies, int totalStrategies, string? error,
        CancellationToken cancellationToken)
    {
        var folder = GetJobFolder(jobId);
        Directory.CreateDirectory(folder);
        await WriteAsync(Path.Combine(folder, RequestFile), request, cancellationToken).ConfigureAwait(false);
        if (result is not null)
            await WriteAsync(Path.Combine(folder, ResultFile), result, cancellationToken).ConfigureAwait(false);
        var completed = status == PortfolioJobStatus.Completed ? result : null;
        await WriteAsync(Path.Combine(folder, StatusFile), new PortfolioCTraderOptimizationStatusResponse
        {
            Id = jobId,
            Status = status,
            StartedAtUtc = startedAtUtc,
            CompletedAtUtc = completedAtUtc,
            CompletedStrategies = completedStrategies,
            TotalStrategies = totalStrategies,
            ProgressPercent = totalStrategies == 0 ? 0d : 100d * completedStrategies / totalStrategies,
            SourcePortfolioOptimizationId = request.Request.SourcePortfolioOptimizationId,
            SourceCandidateId = request.Request.SourceCandidateId,
            WelvoroReturnPct = completed?.WelvoroMetrics.TotalReturnPct,
            CTraderReturnPct = completed?.CTraderMetrics.TotalReturnPct,
            WelvoroDrawdownPct = completed?.WelvoroMetrics.MaxDrawdownPct,
            CTraderDrawdownPct = completed?.CTraderMetrics.MaxDrawdownPct,
            Error = error
        }, cancellationToken).ConfigureAwait(false);
    }

    public Task<PortfolioCTraderOptimizationRecordedRequest?> LoadRequestAsync(string jobId, CancellationToken cancellationToken = default) =>
        ReadAsync<PortfolioCTraderOptimizationRecordedRequest>(jobId, RequestFile, cancellationToken);

    public Task<PortfolioCTraderOptimizationResult?> LoadResultAsync(string jobId, CancellationToken cancellationToken = default) =>
        ReadAsync<PortfolioCTraderOptimizationResult>(jobId, ResultFile, cancellationToken);

    public Task<PortfolioCTraderOptimizationStatusResponse?> LoadStatusAsync(string jobId, CancellationToken cancellationToken = default) =>
        ReadAsync<PortfolioCTraderOptimizationStatusResponse>(jobId, StatusFile, cancellationToken);

    private static async Task WriteAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, WelvoroJsonSerializer.Serialize(value, _jsonOpts), cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    private static bool IsPlainName(string jobId) =>
        !string.IsNullOrWhiteSpace(jobId) && jobId == Path.GetFileName(jobId) && !jobId.StartsWith('.');

    /// <summary>Null when the job (or an id that names no folder) or the file is missing; a file that is not the expected JSON throws.</summary>
    private async Task<T?> ReadAsync<T>(string jobId, string fileName, CancellationToken cancellationToken) where T : class
    {
        if (!_loadedFolders.ContainsKey(jobId) && !IsPlainName(jobId))
            return null;
        var path = Path.Combine(GetJobFolder(jobId), fileName);
        if (!File.Exists(path))
            return null;
        return WelvoroJsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false), _jsonOpts);
    }

    /// <summary>Remembers the folder a saved run was read from; a run id stored in two folders is refused.</summary>
    private void RegisterLoadedResult(string directory, PortfolioCTraderOptimizationStatusResponse result)
    {
        if (string.IsNullOrWhiteSpace(result.Id))
            throw new InvalidDataException("The saved cTrader optimization at " + directory + " has no id.");
        var existing = _loadedFolders.GetOrAdd(result.Id, directory);
        if (!string.Equals(existing, directory, StringComparison.Ordinal))
            throw new InvalidDataException("The cTrader optimization " + result.Id + " is saved in both " + existing + " and " + directory + ".");
    }
}
