/*
 * Records a user's acceptance of the current risk notice. It rejects unknown events, requires
 * earlier queued acceptances to upload first, and checks that the fetched notice still matches the
 * request. It then queues the acceptance to storage, adds its hash to the in-memory accepted set
 * under noticeLock, and raises an event if the required state flips. It refreshes and reports the
 * resulting state.
 */
using System.Net.Http.Json;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;
using WELVORO.Execution;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    private async Task<RiskNoticeAcceptResponse> AcceptRiskNoticeCoreAsync(RiskNoticeAcceptRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request, Localization.StringTable.Text252());
        // The event must match a StorageFileNames entry exactly, including case.
        if (!StorageFileNames.Contains(request.Event, StringComparer.Ordinal))
        {
            throw new InvalidOperationException(Localization.StringTable.Text253());
        }

        // If older acceptances can't be flushed, the method throws before queuing another.
        if (!await TryFlushAcceptancesAsync(cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException(Localization.StringTable.Text254());
        }

        var status = await FetchNoticeStatusAsync(cancellationToken).ConfigureAwait(false);
        // The version comparison is case-sensitive but the hash comparison is not, so "AB12"
        // matches "ab12". The hash is stored lowercased.
        if (status == null
            || !string.Equals(status.Version, request.Version, StringComparison.Ordinal)
            || !string.Equals(status.Sha256, request.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(Localization.StringTable.Text255());
        }

        await ResetCacheFileAsync(status.Sha256, cancellationToken).ConfigureAwait(false);

        var queue = await LoadQueuedAcceptancesAsync(cancellationToken).ConfigureAwait(false);
        queue.Add(new LicenseNoticeQueuedAcceptance
        {
            ReceiptId = Guid.NewGuid().ToString(Localization.StringTable.Text142()),
            Version = status.Version,
            Sha256 = status.Sha256.ToLowerInvariant(),
            Event = request.Event,
            DeviceAtUnixMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
        await PersistQueuedAcceptancesAsync(queue, cancellationToken).ConfigureAwait(false);
        await EnsureAcceptanceCacheAsync(cancellationToken).ConfigureAwait(false);

        bool changed;
        lock (noticeLock)
        {
            // Checking NeedsRiskNotice before and after adding the hash means listeners fire only
            // when the required state actually changes.
            var requiredBefore = NeedsRiskNotice();
            caseInsensitiveKeys.Add(status.Sha256);
            changed = requiredBefore != NeedsRiskNotice();
        }

        if (changed)
        {
            riskNoticeStateChanged?.Invoke();
        }

        // The refresh result is ignored, and the response reflects whatever state follows it.
        await TryRefreshAsync(cancellationToken).ConfigureAwait(false);

        lock (noticeLock)
        {
            return new RiskNoticeAcceptResponse
            {
                CurrentAccepted = latestNotice == null
                    || caseInsensitiveKeys.Contains(latestNotice.Sha256)
                    || latestNotice.CurrentAccepted,
                AcceptanceRequired = NeedsRiskNotice(),
                PendingUploads = CountQueuedAcceptances()
            };
        }
    }
}
