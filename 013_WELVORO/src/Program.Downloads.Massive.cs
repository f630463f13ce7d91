/*
 * Handles the HTTP side of download jobs: status reads for cTrader jobs, starting, polling and
 * cancelling massive download jobs, and a host-checking middleware step. Jobs live in the
 * CTraderDownloadJobs and MassiveDownloadJobs dictionaries, keyed by job id. Each endpoint locks
 * the job object itself when it reads or changes its fields. StartMassiveDownload validates and
 * normalizes the request into a MassiveBaselineCapture, registers the job with DataLibraryService,
 * stores it, and only then starts capture.RunDownloadAsync on the thread pool. Status and cancel
 * calls later find the job by the id returned in the 202 response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Services.DataOps;
using WELVORO.Massive;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

public partial class Program
{
    private sealed partial class AppHost
    {
        /// <summary>
        /// An unknown id returns 404. Otherwise the changing fields are snapshotted under the job
        /// lock, while Id, StartedAt and TotalSymbols are read outside it.
        /// </summary>
        internal IResult GetDownloadStatus(string jobId)
        {
            if (!CTraderDownloadJobs.TryGetValue(jobId, out var job))
            {
                return Results.NotFound(new ErrorResponse
                {
                    Error = Localization.Messages.dBe() + jobId + Localization.Messages.DuM()
                });
            }

            string? status;
            DateTime? completedAt;
            int completedSymbols;
            string? currentSymbol;
            long barsDownloaded;
            string? error;
            Dictionary<string, string>? errors;

            // Copying all changing fields in one locked block gives a matching set of values, even
            // if another thread holding the same lock updates them between reads.
            lock (job)
            {
                status = job.Status;
                completedAt = job.CompletedAt;
                completedSymbols = job.CompletedSymbols;
                currentSymbol = job.CurrentSymbol;
                barsDownloaded = job.BarsDownloaded;
                error = job.Error;
                // The copy keeps later changes to job.Errors out of the response and out of
                // BuildDownloadResults. A null Errors stays null.
                errors = job.Errors != null ? new Dictionary<string, string>(job.Errors) : null;
            }

            var dataLibrary = App.Services.GetRequiredService<DataLibraryService>();
            // BuildDownloadResults gets the snapshot values, and completedAt.HasValue serves as
            // the "finished" flag.
            return Results.Ok(new
            {
                job.Id,
                Status = status,
                job.StartedAt,
                CompletedAt = completedAt,
                job.TotalSymbols,
                CompletedSymbols = completedSymbols,
                CurrentSymbol = currentSymbol,
                BarsDownloaded = barsDownloaded,
                Error = error,
                Errors = errors,
                Results = dataLibrary.BuildDownloadResults(jobId, errors, currentSymbol, completedAt.HasValue)
            });
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure returns 400. The parsed enums,
        /// normalized dates and symbols are written into capture, which RunDownloadAsync later
        /// reads.
        /// </summary>
        internal IResult StartMassiveDownload(MassiveDownloadApiRequest request, MassiveDataService massiveService)
        {
            var capture = new MassiveBaselineCapture();
            capture.MassiveData = massiveService;
            capture.Request = request;

            var symbols = capture.Request.Symbols;
            // Rejects a null list, an empty list, or a list with any null, empty or
            // whitespace-only symbol.
            if (symbols == null
                || symbols.Count <= 0
                || capture.Request.Symbols.Any(string.IsNullOrWhiteSpace))
            {
                return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.dBD() });
            }

            // Parsing ignores case. IsDefined is also needed because Enum.TryParse accepts numeric
            // strings such as "99" even when no member has that value.
            if (!Enum.TryParse(capture.Request.Resolution, true, out capture.Resolution)
                || !Enum.IsDefined(capture.Resolution))
            {
                return Results.BadRequest(new ErrorResponse
                {
                    Error = Localization.Messages.dBF() + capture.Request.Resolution + Localization.Messages.CL()
                });
            }

            // Besides a valid storage mode, CompactArchive is only allowed when the resolution is
            // Tick or QuoteTick.
            bool invalidStorageMode = !Enum.TryParse(capture.Request.QuoteStorageMode, true, out capture.QuoteStorageMode)
                || !Enum.IsDefined(capture.QuoteStorageMode)
                || (capture.Request.CompactArchive
                    && capture.Resolution is not (MassiveDownloadResolution.Tick or MassiveDownloadResolution.QuoteTick));
            if (invalidStorageMode)
            {
                return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.dBf() });
            }

            if (!Enum.TryParse(capture.Request.QuoteArchiveTransport, true, out capture.QuoteArchiveTransport)
                || !Enum.IsDefined(capture.QuoteArchiveTransport))
            {
                return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.dBG() });
            }

            // Quote FlatFiles transport requires all three: CompactArchive, QuoteTick resolution
            // and Full storage mode. Missing any one of them fails.
            if (capture.QuoteArchiveTransport == MassiveQuoteArchiveTransport.FlatFiles
                && (!capture.Request.CompactArchive
                    || capture.Resolution != MassiveDownloadResolution.QuoteTick
                    || capture.QuoteStorageMode != MassiveQuoteStorageMode.Full))
            {
                return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.dBg() });
            }

            if (!Enum.TryParse(capture.Request.TradeArchiveTransport, true, out capture.TradeArchiveTransport)
                || !Enum.IsDefined(capture.TradeArchiveTransport))
            {
                return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.dBH() });
            }

            // Trade FlatFiles transport requires CompactArchive and Tick resolution.
            if (capture.TradeArchiveTransport == MassiveTradeArchiveTransport.FlatFiles
                && (!capture.Request.CompactArchive
                    || capture.Resolution != MassiveDownloadResolution.Tick))
            {
                return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.dBh() });
            }

            // Both dates are normalized before the range check, so the From > To comparison uses
            // the normalized values. The default check uses the raw request dates.
            capture.FromDate = MassiveDataService.NormalizeDownloadDateUtc(capture.Request.FromDate);
            capture.ToDate = MassiveDataService.NormalizeDownloadDateUtc(capture.Request.ToDate);

            if (capture.Request.FromDate == default
                || capture.Request.ToDate == default
                || capture.FromDate > capture.ToDate)
            {
                return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.dBI() });
            }

            // Zero or negative parallelism is rejected; there is no upper limit here.
            if (capture.Request.MaxDegreeOfParallelism <= 0)
            {
                return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.dBi() });
            }

            try
            {
                // Distinct runs after normalization, so two inputs that normalize to the same
                // ticker count once. TotalSymbols is taken from this deduplicated list.
                capture.Symbols = capture.Request.Symbols
                    .Select(MassiveDataService.NormalizeHistoricalStockTicker)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
            }
            catch (ArgumentException ex)
            {
                // An ArgumentException thrown by the ticker normalizer becomes a 400 carrying the
                // exception's message.
                return Results.BadRequest(new ErrorResponse { Error = ex.Message });
            }

            // A fresh Guid in the id makes collisions with existing keys effectively impossible.
            capture.JobId = Localization.Messages.dBJ() + Guid.NewGuid().ToString(Localization.Messages.CS());

            // The job's own CancellationTokenSource is what CancelMassiveDownload later cancels.
            capture.Job = new MassiveDownloadJob
            {
                Id = capture.JobId,
                Status = Localization.Messages.ix(),
                StartedAt = DateTime.UtcNow,
                TotalSymbols = capture.Symbols.Count,
                Request = capture.Request,
                CancellationSource = new CancellationTokenSource()
            };

            capture.DataLibrary = App.Services.GetRequiredService<DataLibraryService>();
            // The baseline name is the enum member name, for example "Tick" for
            // MassiveDownloadResolution.Tick.
            capture.BaselineName = capture.Resolution.ToString();

            // Registration with the data library happens before the job is added to
            // MassiveDownloadJobs and before the download starts.
            capture.DataLibrary.RegisterDeferredDownload(
                capture.JobId,
                Localization.Messages.Ff(),
                capture.BaselineName,
                capture.Symbols,
                null,
                capture.Request.CompactArchive);

            // The indexer adds the job, or replaces any entry with the same id.
            MassiveDownloadJobs[capture.JobId] = capture.Job;

            // The task is not awaited, so the 202 goes back while the download is still running.
            Task.Run(capture.RunDownloadAsync);

            // The location is the prefix followed by the job id, and the body echoes the id and
            // start time.
            return Results.Accepted(
                Localization.Messages.dBj() + capture.JobId,
                new
                {
                    JobId = capture.JobId,
                    Status = Localization.Messages.DFc(),
                    capture.Job.StartedAt
                });
        }

        /// <summary>
        /// Unlike GetDownloadStatus, this builds the whole response, including
        /// BuildDownloadResults, while holding the job lock. Only the Errors field in the response
        /// gets a copy.
        /// </summary>
        internal IResult GetMassiveDownloadStatus(string jobId)
        {
            if (!MassiveDownloadJobs.TryGetValue(jobId, out var job))
            {
                return Results.NotFound(new ErrorResponse
                {
                    Error = Localization.Messages.dBe() + jobId + Localization.Messages.DuM()
                });
            }

            IResult result;
            lock (job)
            {
                var dataLibrary = App.Services.GetRequiredService<DataLibraryService>();
                result = Results.Ok(new
                {
                    job.Id,
                    job.Status,
                    job.StartedAt,
                    job.CompletedAt,
                    job.TotalSymbols,
                    job.CompletedSymbols,
                    job.CurrentSymbol,
                    job.BarsDownloaded,
                    job.CompletedPeriods,
                    job.TotalPeriods,
                    job.CurrentPeriod,
                    job.Message,
                    job.Error,
                    Errors = job.Errors != null ? new Dictionary<string, string>(job.Errors) : null,
                    Results = dataLibrary.BuildDownloadResults(jobId, job.Errors, job.CurrentSymbol, job.CompletedAt.HasValue)
                });
            }

            return result;
        }

        /// <summary>
        /// Cancellation only happens when the job has a source and no CompletedAt. Both branches
        /// return 200, with different messages.
        /// </summary>
        internal IResult CancelMassiveDownload(string jobId)
        {
            if (!MassiveDownloadJobs.TryGetValue(jobId, out var job))
            {
                return Results.NotFound(new ErrorResponse
                {
                    Error = Localization.Messages.dBe() + jobId + Localization.Messages.DuM()
                });
            }

            IResult result;
            lock (job)
            {
                var cancellationSource = job.CancellationSource;
                if (cancellationSource != null && !job.CompletedAt.HasValue)
                {
                    // The status is set before Cancel(), inside the lock, so a status poll that
                    // takes the lock afterwards sees the new status.
                    job.Status = Localization.Messages.MI();
                    cancellationSource.Cancel();
                    result = Results.Ok(new { job.Id, job.Status, Message = Localization.Messages.dBk() });
                }
                else
                {
                    result = Results.Ok(new { job.Id, job.Status, Message = Localization.Messages.dBK() });
                }
            }

            return result;
        }

        /// <summary>
        /// Middleware step: a request whose host is not allowed ends here, and the rest of the
        /// pipeline never runs.
        /// </summary>
        internal async Task HostGateAsync(HttpContext context, Func<Task> next)
        {
            // Registered contexts are checked against the device-access listener's allowed hosts, and
            // all others against Listener.
            bool allowed = DeviceAccessListener.IsRegistered(context)
                ? DeviceAccessListener.IsAllowedHost(context.Request.Host)
                : Listener.IsAllowedHost(context.Request.Host);

            if (!allowed)
            {
                // Only the status code is set; no body is written.
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            await next();
        }
    }
}
