/*
 * Handles the notice-acceptance side of a license refresh. It accepts a notice and then re-reads
 * the status, and it fills an in-memory set of queued acceptance hashes once. It flushes pending
 * acceptances under a gate before refreshing, and it turns a failed HTTP response into a
 * description. The hash set and its valid flag are updated together under noticeLock.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Execution;
using LicenseDenialCodes;
using Localization;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    private async Task<RefreshLicenseResponse> ProcessRefreshAsync(LicenseFailure context, CancellationToken cancellationToken)
    {
        // The notice is accepted first, so the status read afterwards is the one put into the
        // response.
        await AcceptNoticeAsync(context, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        NativeLicenseStatusResponse status = await GetStatusAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        return new RefreshLicenseResponse
        {
            Status = status.Status,
            Message = status.Error,
            LicenseStatus = status
        };
    }

    private async Task EnsureAcceptanceCacheAsync(CancellationToken cancellationToken)
    {
        // With no cache key there is nothing to fill. Once cacheKeyValid is set, later calls
        // return without reading the queue again.
        if (cacheKey == null)
        {
            return;
        }
        if (cacheKeyValid)
        {
            return;
        }
        List<LicenseNoticeQueuedAcceptance> queued = await LoadQueuedAcceptancesAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // The queue is loaded outside the lock. Only adding the hashes and setting the flag happen
        // under noticeLock.
        lock (noticeLock)
        {
            foreach (LicenseNoticeQueuedAcceptance current in queued)
            {
                caseInsensitiveKeys.Add(current.Sha256);
            }
            cacheKeyValid = true;
        }
    }

    private async Task FlushPendingAcceptancesAsync(CancellationToken cancellationToken)
    {
        // refreshGate lets only one flush-and-refresh run at a time. The refresh runs only when
        // the flush returns true.
        await refreshGate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            if (await TryFlushAcceptancesAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
            {
                await TryRefreshAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
        finally
        {
            // Releasing in finally keeps an exception or cancellation from leaving the gate held.
            refreshGate.Release();
        }
    }

    private static async Task<string> ReadResponseBodyAsync2(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        LicenseFailure failure = await LicenseFailure.FromResponseAsync(response, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // The failure read from the response is described using a string-table text.
        return failure.Describe(StringTable.Text294());
    }
}
