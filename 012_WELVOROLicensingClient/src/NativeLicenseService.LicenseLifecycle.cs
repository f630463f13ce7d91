/*
 * Deactivates the license by first capturing the current status. When a server URL is configured
 * and a refresh credential is stored, it posts a deactivation request carrying the installation id
 * and that credential. A server rejection or exception returns a non-refreshed response holding
 * the earlier status, and local files are left in place. Only after the server step succeeds or is
 * skipped are the license and key files deleted on request, the acceptance cache cleared and the
 * notice file reloaded, and then a fresh status is returned.
 */
using System.Net.Http.Json;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    /// <summary>
    /// Releases the seat on the account server when a refresh credential is stored,
    /// then optionally removes the locally cached entitlement.
    /// </summary>
    private async Task<WELVORO.Execution.RefreshLicenseResponse> DeactivateLicenseAsync(WELVORO.Execution.DeactivateLicenseRequest request, CancellationToken cancellationToken)
    {
        // The status is read before any change, so every failure response reports the state the
        // caller started from.
        WELVORO.Execution.NativeLicenseStatusResponse licenseStatus = await GetStatusAsync(cancellationToken).ConfigureAwait(false);

        // With no server URL, the whole server step is skipped and only the optional local cleanup
        // runs.
        if (!string.IsNullOrWhiteSpace(licensingConfiguration.ServerUrl))
        {
            var installationId = await EnsureInstallationIdAsync(cancellationToken).ConfigureAwait(false);
            var credential = await ReadLicenseFileAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(credential))
            {
                // A missing credential stops deactivation only when the status says activated or a
                // license file exists; otherwise there is no seat to release and flow falls
                // through to local cleanup.
                if (licenseStatus.Activated || File.Exists(GetLicensePath()))
                {
                    return new WELVORO.Execution.RefreshLicenseResponse
                    {
                        Refreshed = false,
                        Status = StringTable.Text287(),
                        Message = StringTable.Text288(),
                        LicenseStatus = licenseStatus
                    };
                }
            }
            else
            {
                try
                {
                    using var http = CreateHttpClient();
                    var response = await http.PostAsJsonAsync(StringTable.Text289(),
                            new LicenseDeactivateApiRequest { InstallationId = installationId, RefreshCredential = credential },
                            LicenseJsonContext.Default.LicenseDeactivateApiRequest, cancellationToken)
                        .ConfigureAwait(false);
                    // On a non-success status, the server's response body becomes the message and
                    // the cached files are kept.
                    if (!response.IsSuccessStatusCode)
                    {
                        return new WELVORO.Execution.RefreshLicenseResponse
                        {
                            Refreshed = false,
                            Status = StringTable.Text287(),
                            Message = await ReadResponseBodyAsync2(response, cancellationToken).ConfigureAwait(false),
                            LicenseStatus = licenseStatus
                        };
                    }
                }
                catch (Exception ex)
                {
                    // This catch-all also catches cancellation and turns it into a failure
                    // response instead of rethrowing it; the exception message is appended to the
                    // returned text.
                    logger.LogWarning(ex, StringTable.Text290());
                    return new WELVORO.Execution.RefreshLicenseResponse
                    {
                        Refreshed = false,
                        Status = StringTable.Text287(),
                        Message = StringTable.Text291() + ex.Message,
                        LicenseStatus = licenseStatus
                    };
                }
            }
        }

        // Cleanup runs only when the caller asks for it and only after the server step passed or
        // was skipped.
        if (request.DeleteCachedEntitlement)
        {
            DeleteIfExists(GetLicensePath());
            DeleteIfExists(GetKeyPath());
            UpdateAcceptanceCache(null, null);
            ReloadNoticeFile();
        }

        // The status is read again so the response reflects any files just deleted.
        return new WELVORO.Execution.RefreshLicenseResponse
        {
            Refreshed = true,
            Status = StringTable.Text292(),
            Message = StringTable.Text293(),
            LicenseStatus = await GetStatusAsync(cancellationToken).ConfigureAwait(false)
        };
    }
}
