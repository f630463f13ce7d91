/*
 * Retries licence notice acceptances queued on disk by posting each one to the licence server.
 * Each confirmed or rejected entry leaves the queue, and the queue file is rewritten only when
 * something was removed. A separate helper fetches the licence envelope and returns its Base64
 * payload decoded as UTF-8 JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core;
using WELVORO.Execution;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    private async Task TryAcceptQueuedNoticesAsync(CancellationToken cancellationToken)
    {
        // Without a cache key, or without a queue file, there is nothing to retry, so the method
        // returns before any network work.
        if (cacheKey == null)
        {
            return;
        }
        if (!File.Exists(GetQueuePath()))
        {
            return;
        }
        try
        {
            var pending = await LoadQueuedAcceptancesAsync(cancellationToken).ConfigureAwait(false);
            if (pending.Count == 0)
            {
                return;
            }
            // The stored licence file supplies the refresh credential sent with each receipt; if
            // it is blank, every post is skipped and the queue stays as it is.
            string? refreshCredential = await ReadLicenseFileAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(refreshCredential))
            {
                return;
            }
            string? installationId = await EnsureInstallationIdAsync(cancellationToken).ConfigureAwait(false);
            // Removals go to this copy, because removing from the list being enumerated would
            // throw during the foreach.
            var remaining = new List<LicenseNoticeQueuedAcceptance>(pending);
            using var httpClient = CreateHttpClient();
            foreach (var receipt in pending)
            {
                var response = await httpClient.PostAsJsonAsync(
                    "/api/v1/active-notices/accept",
                    new LicenseNoticeAcceptApiRequest
                    {
                        InstallationId = installationId,
                        RefreshCredential = refreshCredential,
                        Version = receipt.Version,
                        Sha256 = receipt.Sha256,
                        Event = receipt.Event,
                        ReceiptId = receipt.ReceiptId,
                        DeviceAtUnixMilliseconds = receipt.DeviceAtUnixMilliseconds,
                        ClientVersion = ClientVersion
                    },
                    LicenseJsonContext.Default.LicenseNoticeAcceptApiRequest,
                    cancellationToken).ConfigureAwait(false);
                // Disposes each response at the end of its iteration, including when the loop
                // continues early.
                using var _ = response;
                if (response.IsSuccessStatusCode)
                {
                    var payload = await response.Content.ReadFromJsonAsync(LicenseJsonContext.Default.LicenseNoticeAcceptApiResponse, cancellationToken).ConfigureAwait(false);
                    // A success that does not report the current notice as accepted leaves the
                    // receipt queued for a later retry.
                    if (payload?.CurrentAccepted ?? false)
                    {
                        RecordAcceptance(receipt.Sha256);
                        remaining.Remove(receipt);
                    }
                    continue;
                }
                // A 400 means the server rejected the receipt itself, so it is dropped rather than
                // retried forever. Other error statuses keep it queued.
                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    remaining.Remove(receipt);
                    logger.LogWarning("Discarded an invalid queued licence notice acceptance for notice version {NoticeVersion} and event {EventType}.", receipt.Version, receipt.Event);
                }
            }
            // An exception skips this step, so receipts accepted earlier in the same pass stay in
            // the queue file.
            if (remaining.Count != pending.Count)
            {
                await PersistQueuedAcceptancesAsync(remaining, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            logger.LogInformation("Licence notice acceptance could not be retried from the local queue: {Message}", exception.Message);
        }
    }

    private async Task<string?> ReadLicensePayloadJsonAsync(CancellationToken cancellationToken)
    {
        var envelope = await RequestLicenseAsync(cancellationToken).ConfigureAwait(false);
        // A null envelope yields null. Invalid Base64 throws FormatException from
        // Convert.FromBase64String.
        return envelope == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(envelope.PayloadBase64));
    }
}
