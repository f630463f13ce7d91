/*
 * Builds the risk-notice response shown to a caller. It first flushes queued acceptances, then,
 * when a refresh credential is stored, asks the server for the current notice status and persists
 * a valid answer. If that step is skipped, fails or returns an invalid status,
 * FetchNoticeStatusAsync supplies the status instead, and `online` stays false. The final
 * acceptance flag combines the online answer, the `caseInsensitiveKeys` set and `latestNotice`,
 * all read under `noticeLock`.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
        public async Task<RiskNoticeResponse> PrepareRiskNoticeAsync(CancellationToken cancellationToken)
        {
                // A failed flush ends the call at once with a default response, so no server query
                // or cache read happens.
                if (!await TryFlushAcceptancesAsync(cancellationToken).ConfigureAwait(false))
                {
                        return new RiskNoticeResponse();
                }

                await EnsureAcceptanceCacheAsync(cancellationToken).ConfigureAwait(false);
                // An empty or whitespace credential skips the online query entirely and leaves
                // `online` false.
                string refreshCredential = await ReadLicenseFileAsync(cancellationToken).ConfigureAwait(false);
                LicenseNoticeStatusApiResponse? status = null;
                bool online = false;

                if (!string.IsNullOrWhiteSpace(refreshCredential))
                {
                        try
                        {
                                using HttpClient httpClient = CreateHttpClient();
                                LicenseNoticeStatusApiRequest request = new();
                                request.InstallationId = await EnsureInstallationIdAsync(cancellationToken).ConfigureAwait(false);
                                request.RefreshCredential = refreshCredential;
                                using HttpResponseMessage response = await httpClient.PostAsJsonAsync(StringTable.Text298(), request, LicenseJsonContext.Default.LicenseNoticeStatusApiRequest, cancellationToken).ConfigureAwait(false);
                                // A non-success status code leaves `status` null without logging,
                                // so the fallback below runs.
                                if (response.IsSuccessStatusCode)
                                {
                                        status = await response.Content.ReadFromJsonAsync(LicenseJsonContext.Default.LicenseNoticeStatusApiResponse, cancellationToken).ConfigureAwait(false);
                                        // Only a non-null body that passes IsNoticeStatusValid
                                        // marks the call as online and gets written to disk.
                                        if (status != null && IsNoticeStatusValid(status))
                                        {
                                                online = true;
                                                await WriteBytesAsync(GetLicensePath2(), JsonSerializer.SerializeToUtf8Bytes(status, LicenseJsonContext.Default.LicenseNoticeStatusApiResponse), cancellationToken).ConfigureAwait(false);
                                                // The hash reported by the server is passed to
                                                // ResetCacheFileAsync only when the server says the
                                                // current notice is accepted.
                                                if (status.CurrentAccepted)
                                                {
                                                        await ResetCacheFileAsync(status.Sha256, cancellationToken).ConfigureAwait(false);
                                                }

                                                // The second argument is false here and true in the
                                                // offline branch below.
                                                ApplyNoticeSummary(new LicenseNoticeSummaryApi
                                                {
                                                        Version = status.Version,
                                                        Sha256 = status.Sha256,
                                                        Enforcement = status.Enforcement,
                                                        CurrentAccepted = status.CurrentAccepted
                                                }, false);
                                        }
                                        else
                                        {
                                                // Discarding an invalid body sends control to the
                                                // fallback fetch, and `online` stays false.
                                                status = null;
                                        }
                                }
                        }
                        catch (Exception ex) when (ex is HttpRequestException or JsonException || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
                        {
                                // Reached only for HTTP or JSON failures, or for a
                                // TaskCanceledException not caused by the caller's token, such as
                                // an HttpClient timeout. Caller cancellation and every other
                                // exception propagate.
                                logger.LogInformation(StringTable.Text299(), ex.Message);
                        }
                }

                if (status == null)
                {
                        // Also runs when there is no credential or the online query failed.
                        status = await FetchNoticeStatusAsync(cancellationToken).ConfigureAwait(false);
                }

                if (status == null)
                {
                        // `online` is always false here, because setting it also leaves `status`
                        // non-null.
                        return new RiskNoticeResponse
                        {
                                Available = false,
                                Online = online
                        };
                }

                if (online)
                {
                        // The online branch has already applied its summary above, so only the
                        // refresh remains.
                        await TryRefreshAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                        // Offline, acceptance comes from whether a cache file exists for this
                        // hash, not from the fetched flag.
                        ApplyNoticeSummary(new LicenseNoticeSummaryApi
                        {
                                Version = status.Version,
                                Sha256 = status.Sha256,
                                Enforcement = status.Enforcement,
                                CurrentAccepted = File.Exists(GetCachePath(status.Sha256))
                        }, true);
                }

                // `caseInsensitiveKeys` and `latestNotice` are read under `noticeLock`.
                lock (noticeLock)
                {
                        // Example: offline with a status flagged accepted, the first term is
                        // false, so the notice counts as accepted only if its hash is in the set
                        // or `latestNotice` has a matching hash (case ignored) and is accepted.
                        RiskNoticeResponse response = new RiskNoticeResponse
                        {
                                Available = true,
                                Online = online,
                                Version = status.Version,
                                Sha256 = status.Sha256,
                                Title = status.Title,
                                Sections = status.Sections,
                                AcceptanceStatement = status.AcceptanceStatement,
                                Enforcement = status.Enforcement,
                                CurrentAccepted = (online && status.CurrentAccepted) ||
                                                  caseInsensitiveKeys.Contains(status.Sha256) ||
                                                  (latestNotice is not null &&
                                                   string.Equals(latestNotice.Sha256, status.Sha256, StringComparison.OrdinalIgnoreCase) &&
                                                   latestNotice.CurrentAccepted),
                                AcceptanceRequired = NeedsRiskNotice(),
                                ViewUrl = status.ViewUrl,
                                PendingUploads = CountQueuedAcceptances()
                        };
                        // Returning inside the lock means every field, including the queued-upload
                        // count, is captured in a single locked section.
                        return response;
                }
        }
}
