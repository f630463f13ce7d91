/*
 * Starts a NinjaTrader order-flow import as a background job. It validates the request, takes the
 * shared writer gate without waiting, registers the job in the job table and runs the importer on
 * the thread pool. The job records the result or failure, and the gate is released when the import
 * ends.
 */
using System.Collections.Concurrent;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Data.OrderFlow.Import;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Services;

/// <summary>
/// In-memory job manager for the dashboard NinjaTrader order-flow import.
/// </summary>
public sealed partial class OrderFlowImportService
{
    private const int MaxRetainedJobs = 50;

    private readonly string _dataFolder;
    private readonly ILogger<OrderFlowImportService> _logger;

    public OrderFlowImportStatusDto Start(OrderFlowImportRequest request)
    {
        // A null request and a blank path are rejected the same way, before anything is trimmed or
        // checked on disk.
        if (request is null || string.IsNullOrWhiteSpace(request.Path))
            throw BadRequest("Enter a Market/Last .txt file or folder to import.");

        var path = request.Path.Trim();
        if (!Path.IsPathFullyQualified(path))
            throw BadRequest("Enter the full path of a Market/Last .txt file or folder.");
        // A folder passes as it is, but a file must end in ".txt" in any letter case, so "Day.TXT"
        // is accepted and "Day.csv" is not.
        if (!Directory.Exists(path) && !(File.Exists(path) && path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)))
            throw BadRequest("Path must be a Market/Last .txt file or a folder of them.");

        if (!TradingVenueIds.TryNormalize(request.Provider, out var provider) || !TradingVenueIds.IsFuturesVenue(provider))
            throw BadRequest("Provider must be a known futures venue.");

        // Wait(0) returns at once, so a second import gets a 409 instead of queueing. The gate
        // stays held for the whole background run and is released only in its finally block.
        if (!_writerGate.Wait(0))
            throw new OrderFlowImportException(409, "import_in_progress", "Another order-flow write is already running. Wait for it to finish, then try again.");

        // The "N" format gives 32 hex digits without hyphens.
        ImportJob job = new($"order-flow-{Guid.NewGuid():N}", path, provider, request.DryRun);
        _jobs[job.Id] = job;
        SweepExpired();
        var options = new NinjaTraderImportOptions
        {
            ExportPath = path,
            DataFolder = _dataFolder,
            Provider = provider,
            DryRun = request.DryRun,
            TickRuleFallback = request.TickRuleFallback,
            Progress = new JobProgressReporter(job),
        };

        // The task is not awaited, so Start returns while the import is still running.
        _ = Task.Run(async () =>
        {
            try
            {
                NinjaTraderImportResult r = await NinjaTraderExportImporter.ImportAsync(options, job.Cancellation.Token).ConfigureAwait(false);
                job.Complete(r, _dataFolder);
                _logger.LogInformation("NT import job {Id} done: rows={Rows} elapsedSec={Elapsed} rowsPerSec={RowsPerSec} contracts={Contracts}", job.Id, r.Rows, r.ElapsedSeconds, r.RowsPerSecond, r.Contracts.Count);
            }
            catch (OperationCanceledException)
            {
                // Cancellation through the job's token is recorded as a failure with the code
                // "cancelled".
                job.Fail("cancelled", "Import was cancelled.");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "NT import job {Id} failed", job.Id);
                job.Fail("import_failed", ex.Message);
            }
            finally
            {
                _writerGate.Release();
            }
        });

        // The DTO reflects the job as it was just after launch; callers must query again to see
        // progress.
        return job.ToDto();
    }
}
