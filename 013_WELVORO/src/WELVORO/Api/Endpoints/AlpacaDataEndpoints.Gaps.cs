using System.Collections.Concurrent;
using WELVORO.Alpaca;
using WELVORO.Api.Models;
using WELVORO.Api.Services.DataOps;
using WELVORO.Core.Configuration;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Endpoints;

public static partial class AlpacaDataEndpoints
{
    /// <summary>The routes under the group's prefix: the comments name all but the cancel and security-master status paths.</summary>
    private static class Info
    {
        public const string DownloadPath = "/download";
        public const string DownloadLocationPath = "/download/";
        public const string DownloadStatusPath = "/download/{jobId}";
        public const string DownloadCancelPath = "/download/{jobId}/cancel";
        public const string CryptoFeesPath = "/crypto/fees";
        public const string SymbolsPath = "/connection";
        public const string SecurityMasterPath = "/security-master/download";
        public const string SecurityMasterStatusPath = "/security-master";
    }

    /// <summary>A background download: its counters, outcome and cancellation source.</summary>
    private sealed class AlpacaDownloadJob
    {
        public required string Id { get; init; }
        public required string Status { get; set; }
        public DateTime StartedAt { get; init; }
        public DateTime? CompletedAt { get; set; }
        public int TotalSymbols { get; init; }
        public int CompletedSymbols { get; set; }
        public int FailedSymbols { get; set; }
        public int AttemptedSymbols { get; set; }
        public long BarsDownloaded { get; set; }
        public Dictionary<string, string> Errors { get; set; } = [];
        public Dictionary<string, AlpacaQuoteDiscardCounts> QuoteDiscards { get; set; } = [];
        public string? Error { get; set; }
        public required AlpacaDownloadApiRequest Request { get; init; }
        public CancellationTokenSource? CancellationSource { get; set; }
    }

    private static IResult InvalidCredentialRequest() =>
        Results.BadRequest(new ErrorResponse { Error = "The Alpaca credential request is invalid." });

    /// <summary>
    /// The job's counters and, per symbol, its state: a symbol with an error failed; with no error
    /// it completed once the job finished, and is still running before.
    /// </summary>
    private static IResult GetDownloadStatus(ConcurrentDictionary<string, AlpacaDownloadJob> jobs, string jobId)
    {
        if (!jobs.TryGetValue(jobId, out var job))
            return Results.NotFound(new ErrorResponse { Error = $"Download job '{jobId}' was not found." });

        lock (job)
        {
            var results = job.Request.Symbols.Select(symbol =>
                job.Errors.TryGetValue(symbol, out var error) ? new DownloadSymbolResultDto(symbol, "failed", error)
                : job.Status == "failed" ? new DownloadSymbolResultDto(symbol, "failed", job.Error)
                : new DownloadSymbolResultDto(symbol, job.CompletedAt.HasValue ? job.Status : "running", null)).ToList();
            return Results.Ok(new AlpacaDownloadStatusContract
            {
                SessionId = job.Id,
                State = job.Status,
                CreatedAt = job.StartedAt,
                CompletedAt = job.CompletedAt,
                TotalSymbols = job.TotalSymbols,
                ProcessedSymbols = job.AttemptedSymbols,
                FailedSymbols = job.FailedSymbols,
                Symbols = string.Join(",", job.Request.Symbols),
                TotalBarsDownloaded = job.BarsDownloaded,
                Timeframes = job.Request.Resolution,
                SymbolStatuses = results.ToDictionary(result => result.Symbol, result => result.Status, StringComparer.OrdinalIgnoreCase),
                QuoteDiscardHistogram = job.QuoteDiscards.Count == 0 ? null : job.QuoteDiscards,
                Results = results
            });
        }
    }

    /// <summary>The local Alpaca instrument catalog the security master download writes.</summary>
    private static IResult GetSecurityMasterStatus(WebApplication app)
    {
        var dataFolder = app.Services.GetRequiredService<IOptions<WelvoroConfiguration>>().Value.DataFolder;
        var symbolsPath = AlpacaInstrumentCatalog.PathFor(dataFolder);
        var counts = app.Services.GetRequiredService<DataLibraryService>().CountSecurityMaster(symbolsPath, null);
        return Results.Ok(new SecurityMasterFilesContract(File.Exists(symbolsPath), counts.Symbols, symbolsPath, null, null, null, counts));
    }
}
