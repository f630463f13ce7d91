using System.Text.Json;
using Microsoft.Extensions.Logging;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Engine.ResultsDatabase;

namespace WELVORO.Api.Services;

/// <summary>
/// The serializer's store: one folder a job under the results folder, and the job's terminal
/// entry (its history entry with status, times, failure and summary figures) written there when
/// the run ends.
/// </summary>
public sealed partial class ResultSerializer
{
    private static readonly JsonSerializerOptions TerminalOptions = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public ResultSerializer(WelvoroConfiguration configuration, ILogger<ResultSerializer> logger)
    {
        rootFolder = configuration.GetResultsFolder();
        this.logger = logger;
    }

    /// <summary>The job's folder; its id must be a plain folder name.</summary>
    public string GetJobFolder(string jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId) || jobId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || jobId is "." or "..")
            throw new ArgumentException("Invalid job id.", nameof(jobId));
        return Path.Combine(rootFolder, jobId);
    }

    private static string GetResultDatabasePath(string folderPath) =>
        Path.Combine(folderPath, ResultsDatabaseLayout.ResultDatabaseFileName);

    /// <summary>
    /// Writes the job's terminal entry (atomically, through a temporary file). A completed job
    /// carries its result's figures; a failed one its failure text.
    /// </summary>
    public async Task SaveTerminalStateAsync(string jobId, BacktestJob job, BacktestJobStatus status, DateTime startedAtUtc, string? error)
    {
        var folder = GetJobFolder(jobId);
        Directory.CreateDirectory(folder);
        var request = job.Request;
        var result = status == BacktestJobStatus.Completed ? job.Result : null;
        var entry = new BacktestHistoryEntry
        {
            Id = jobId,
            Status = status.ToString(),
            StartedAt = DateTime.SpecifyKind(startedAtUtc, DateTimeKind.Utc),
            CompletedAt = job.CompletedAt ?? DateTime.UtcNow,
            Error = error,
            Algorithm = request.Algorithm,
            Instruments = request.Instruments,
            PrimaryInstrumentId = request.PrimaryInstrumentId,
            ExecutionAccounts = request.ExecutionAccounts ?? [],
            MarginSchedules = request.MarginSchedules,
            PortfolioReportingCurrency = request.PortfolioReportingCurrency,
            CurrencyConversionRoutes = request.CurrencyConversionRoutes,
            Parameters = request.Parameters,
            BacktestStartDate = request.StartDate,
            BacktestEndDate = request.EndDate,
            ExecutionAccountResults = result?.ExecutionAccounts.ToList() ?? [],
            StartingEquity = result?.StartingEquity ?? 0m,
            FinalEquity = result?.FinalEquity ?? 0m,
            TotalReturnPct = result?.TotalReturnPct ?? 0m,
            MaxDrawdownPct = result?.MaxDrawdownPct ?? 0m,
            CapitalUsageMetrics = result?.CapitalUsageMetrics,
            TimeWeightedTradeProfit = result?.TimeWeightedTradeProfit ?? 0m,
            TotalTrades = result?.TotalTrades ?? 0,
            ProfitFactor = result?.ProfitFactor,
            EquitySparkline = result?.EquityCurve.Select(point => point.Equity).ToList(),
        };
        var path = Path.Combine(folder, TerminalFileName);
        var temporary = path + ".tmp";
        await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(entry, TerminalOptions)).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
        logger.LogInformation("Backtest {JobId} ended {Status}; its terminal entry is {Path}.", jobId, status, path);
    }
}
