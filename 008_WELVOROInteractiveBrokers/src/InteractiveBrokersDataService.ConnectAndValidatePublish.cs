/*
 * Connects the market-data client on demand and completes the publishing of a rewritten archive
 * file. EnsureConnectedAsync builds the client on first use, connects it, and logs any failure
 * before rethrowing it. ValidatePublishAsync compares the archive's SHA-256 hash with the hashes
 * in the plan. It moves the staged file into place when the archive still holds the previous
 * contents. It then writes the binding, coverage and route files in sequence, with optional
 * notifications between the steps, and cleans up last.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.IO;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersDataService : IDisposable
{
    public async Task<bool> EnsureConnectedAsync(CancellationToken ct)
    {
        // A client that exists but is disconnected falls through and is reconnected rather than
        // replaced.
        if (client?.IsConnected == true)
        {
            return true;
        }

        try
        {
            if (client == null)
            {
                // The client is built only when none exists, so it is reused after a failed
                // connect.
                client = InteractiveBrokersClientFactory.Create(configuration, loggerFactory, dataFolder);
            }
            await client.ConnectMarketDataAsync(ct);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested through the caller's token skips the error log.
            throw;
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, Resources.Messages.gH());
            throw;
        }
    }

    private async Task ValidatePublishAsync(
        string fileName,
        ArchiveRewritePlan update,
        CancellationToken ct,
        bool shouldRetry)
    {
        string stagedPath = Path.Combine(Path.GetDirectoryName(fileName)!, update.StagedFileName);
        // A missing archive yields a null hash.
        string? currentSha256 = File.Exists(fileName) ? ComputeFileSha256(fileName) : null;
        // If the archive already holds the new hash, the commit is skipped, for example on a
        // repeated call after an earlier commit.
        if (currentSha256 != update.Binding.ArchiveSha256)
        {
            // A hash that matches neither the new nor the previous archive means the contents are
            // unknown, so publishing stops.
            if (currentSha256 != update.PreviousArchiveSha256)
            {
                throw CreateInvalidDataException(fileName, Resources.Messages.gE(), null);
            }
            // The previous archive with no staged file removes the suffixed sibling and returns
            // without publishing anything.
            if (!File.Exists(stagedPath))
            {
                File.Delete(fileName + Resources.Messages.i());
                return;
            }
            // The staged file must carry the new hash before it may replace the archive.
            if (ComputeFileSha256(stagedPath) != update.Binding.ArchiveSha256)
            {
                throw CreateInvalidDataException(fileName, Resources.Messages.ge(), null);
            }
            AmmbEmbeddedDataBasis.Require(stagedPath, Resources.Messages.h());
            ct.ThrowIfCancellationRequested();
            DurableAtomicFile.CommitExistingFile(stagedPath, fileName);
        }

        // The check runs on whichever archive is now final.
        AmmbEmbeddedDataBasis.Require(fileName, Resources.Messages.h());
        if (shouldRetry)
        {
            NotifyHistoryPublication(Resources.Messages.gF(), ct);
        }
        await DurableAtomicFile.WriteAllTextAsync(
            fileName + Resources.Messages.g(),
            JsonSerializer.Serialize(update.Binding),
            ct).ConfigureAwait(false);

        if (shouldRetry)
        {
            NotifyHistoryPublication(Resources.Messages.gf(), ct);
        }
        // A future recheck time records the queried window. Otherwise only the retained coverage
        // is kept.
        if (update.RecheckAfterUtc > DateTime.UtcNow)
        {
            await MarketDataCoverage.RecordCompletedQueryAsync(
                fileName,
                update.CoverageIdentity,
                update.FromUtc,
                update.ToUtc,
                update.ObservationCount,
                ct,
                update.RetainedCoverage,
                update.RecheckAfterUtc,
                null).ConfigureAwait(false);
        }
        else
        {
            await MarketDataCoverage.PreserveAfterArchiveRewriteAsync(
                fileName,
                update.CoverageIdentity,
                update.RetainedCoverage,
                ct,
                null).ConfigureAwait(false);
        }

        if (shouldRetry)
        {
            NotifyHistoryPublication(Resources.Messages.gG(), ct);
        }
        string routeFolder = Path.Combine(dataFolder, Resources.Messages.P());
        Directory.CreateDirectory(routeFolder);
        await DurableAtomicFile.WriteAllTextAsync(
            Path.Combine(routeFolder, update.RouteFileName),
            JsonSerializer.Serialize(update.Route),
            ct).ConfigureAwait(false);

        if (File.Exists(fileName + Resources.Messages.gg()))
        {
            using (FileStream stream = new FileStream(
                fileName + Resources.Messages.gg(),
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.Read))
            {
                stream.Flush(true);
            }
        }

        // The staged file is deleted only while it still matches the new hash.
        if (File.Exists(stagedPath) && ComputeFileSha256(stagedPath) == update.Binding.ArchiveSha256)
        {
            File.Delete(stagedPath);
        }
        ct.ThrowIfCancellationRequested();
        // This deletion comes after every other step, so cancellation beforehand leaves the file
        // in place.
        File.Delete(fileName + Resources.Messages.i());
    }
}
