/*
 * Serves two backtest endpoints: one returns a job's broker-style order and trade history, and the
 * other streams a completed job's artifact store. Both check access through the history catalog
 * first and return a 400 with an ErrorResponse if it is refused. History comes from the remote
 * worker whenever a remote backtest job is tracked and returns data. Otherwise it is rebuilt from
 * what the ResultSerializer has persisted. A completed in-memory job is saved before that read.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using App.Conversion;
using Microsoft.AspNetCore.Http;
using Validation;

public partial class Program
{
    /// <summary>Turns a platform-rejected request into the API's usual JSON error shape.</summary>
    private static IResult BadRequestError(string message) => Results.BadRequest(new ErrorResponse { Error = message });

    // Broker-style order and trade history of a backtest job, taken from the remote worker when it
    // holds the job and otherwise from the locally saved result.
    private static async Task<IResult> GetBacktestBrokerHistoryAsync(
        JobHistoryCatalogService historyCatalog,
        string jobId,
        BacktestService backtestService,
        RemoteJobTracker remoteJobs,
        RemoteWorkerClientFactory remoteFactory,
        ResultSerializer serializer,
        DateTime? fromUtc,
        DateTime? toUtc,
        int? sampleLimit,
        CancellationToken cancellationToken)
    {
        var access = await historyCatalog.CheckBacktestArtifactAccessAsync(jobId);
        if (!access.Allowed)
            return BadRequestError(access.Error!);

        // A missing limit becomes 500, and the value is clamped into 1 to 2000, so 0 becomes 1 and
        // 5000 becomes 2000.
        var limit = Math.Clamp(sampleLimit ?? 500, 1, 2000);
        var remoteJob = remoteJobs.GetJobInfo(jobId);
        var job = backtestService.GetJob(jobId);
        // Only a tracked job whose type matches Backtest, ignoring case, takes the remote path;
        // any other tracked job falls through to the local lookup.
        if (remoteJob != null && string.Equals(remoteJob.JobType, BacktestJobTypes.Backtest, StringComparison.OrdinalIgnoreCase))
        {
            // The client is disposed when the method returns, including after the early Ok below.
            using var remoteClient = remoteFactory.CreateClientForSafetyOrCleanup(remoteJob.WorkerName, true);
            var remoteHistory = await remoteClient.GetBacktestBrokerHistoryAsync(
                remoteJob.RemoteJobId,
                fromUtc,
                toUtc,
                limit,
                cancellationToken);
            // A null from the worker is not an error here; control drops to the local path, which
            // may still answer 404 or 400.
            if (remoteHistory is not null)
            {
                // Trade details are enriched with the instruments and execution accounts of the
                // local job when one exists; otherwise both are null, and no backtest window is
                // passed.
                BrokerHistoryBuilder.EnrichTradeDetails(
                    remoteHistory,
                    BacktestJobTypes.Backtest,
                    remoteJob.RemoteJobId,
                    job?.Request.Instruments,
                    job?.Request.ExecutionAccounts,
                    default(BacktestWindow?),
                    null,
                    null);
                return Results.Ok(new BrokerHistoryResponse
                {
                    Scope = BacktestJobTypes.Backtest,
                    ScopeId = jobId,
                    Symbol = remoteHistory.Symbol,
                    AccountId = remoteHistory.AccountId,
                    AccountCode = remoteHistory.AccountCode,
                    FromUtc = remoteHistory.FromUtc,
                    ToUtc = remoteHistory.ToUtc,
                    Limit = remoteHistory.Limit,
                    OrdersTruncated = remoteHistory.OrdersTruncated,
                    DealsTruncated = remoteHistory.DealsTruncated,
                    FetchIssue = remoteHistory.FetchIssue,
                    Orders = remoteHistory.Orders,
                    Deals = remoteHistory.Deals,
                    Adjustments = remoteHistory.Adjustments,
                });
            }
        }

        if (job != null)
        {
            // A known local job that is not Completed yields a 400 carrying the message and its
            // status name, even when no remote data was found.
            if (job.Status != BacktestJobStatus.Completed)
            {
                return Results.BadRequest(new StatusPair<string, string>(
                    "Backtest has no completed result.",
                    job.Status.ToString()));
            }

            // Persisting the in-memory result first means the history, orders and trades read
            // below come from storage that includes it.
            if (job.Result != null)
                await serializer.SaveResultsAsync(jobId, job);
        }

        var historyEntry = await serializer.LoadHistoryAsync(jobId);
        // Both an unknown job and a job that was never saved end here as 404.
        if (historyEntry == null)
            return Results.NotFound(new ErrorResponse { Error = $"No backtest job '{jobId}' exists." });

        // Each bound is resolved from the query value and the stored backtest date, and the pair
        // scopes both loads below.
        var rangeStart = BrokerHistoryBuilder.ResolveWindowStart(fromUtc, historyEntry.BacktestStartDate);
        var rangeEnd = BrokerHistoryBuilder.ResolveWindowEnd(toUtc, historyEntry.BacktestEndDate);
        // Orders and trades are each capped at the same limit on their own, so up to 2 × limit
        // records can be returned.
        var orders = await serializer.LoadOrdersForHistoryAsync(jobId, rangeStart, rangeEnd, limit);
        var trades = await serializer.LoadTradesForHistoryAsync(jobId, rangeStart, rangeEnd, limit);

        // The first instrument carrying the broker code gives the symbol; with none, the symbol is null.
        var instrument = historyEntry.Instruments.FirstOrDefault(instrument => string.Equals(instrument.BrokerCode, WELVORO.Api.Services.CTraderSimulationDefaults.BrokerCode, StringComparison.OrdinalIgnoreCase));
        // The builder receives both the stored backtest dates and the raw query bounds, not only
        // the resolved range.
        return Results.Ok(BrokerHistoryBuilder.BuildHistoryFromBacktest(
            historyEntry.Id,
            instrument?.Symbol,
            historyEntry.BacktestStartDate,
            historyEntry.BacktestEndDate,
            fromUtc,
            toUtc,
            limit,
            historyEntry.Instruments,
            historyEntry.ExecutionAccounts,
            orders,
            trades));
    }

    // Streams the artifact store of a completed backtest job with its length and checksum.
    private static async Task<IResult> DownloadBacktestArtifactAsync(
        JobHistoryCatalogService historyCatalog,
        string jobId,
        ResultSerializer serializer,
        CancellationToken cancellationToken,
        HttpResponse response)
    {
        // The access check is inside the try, but only FileNotFoundException (404) and
        // InvalidDataException (409) are mapped; any other exception propagates.
        try
        {
            var access = await historyCatalog.CheckBacktestArtifactAccessAsync(jobId);
            if (!access.Allowed)
                return BadRequestError(access.Error!);

            var transfer = await serializer.OpenCompletedArtifactStoreTransferAsync(jobId, cancellationToken);
            // Length and checksum are set on the response before the file result is returned,
            // which sends the content with jobId as the download name and with range requests
            // disabled.
            response.ContentLength = transfer.ContentLength;
            response.Headers[""] = transfer.Sha256;
            return Results.File(transfer.Content, "", jobId, enableRangeProcessing: false);
        }
        catch (FileNotFoundException ex)
        {
            return Results.NotFound(new ErrorResponse { Error = ex.Message });
        }
        catch (InvalidDataException ex)
        {
            return Results.Conflict(new ErrorResponse { Error = ex.Message });
        }
    }
}
