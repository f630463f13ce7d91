/*
 * Refreshes the license by posting a stored refresh credential, the installation id, a machine
 * fingerprint and the build identity to the licensing server. With no server URL or no stored
 * credential it returns an unrefreshed result. Retryable send errors hand off to RefreshAsync, a
 * 410 reply hands off to SendHeartbeatAsync, and authoritative failures go to ProcessRefreshAsync.
 * On success the reply is applied and saved before the status is read. Each result built in this
 * method carries the status from GetStatusAsync.
 */
using WELVORO.Engine.Native;
using WELVORO.Execution;
using LicenseDenialCodes;
using Localization;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    public async Task<RefreshLicenseResponse> TryRefreshAsync(
        CancellationToken ct = default)
    {
        // Stays null when no server URL is set, so the license file is not read and the
        // unavailable branch is taken.
        string? refreshCredential = null;

        if (!string.IsNullOrWhiteSpace(licensingConfiguration.ServerUrl))
        {
            refreshCredential = await ReadLicenseFileAsync(ct).ConfigureAwait(false);
        }

        // A blank or whitespace-only credential counts as missing, just like null.
        if (string.IsNullOrWhiteSpace(refreshCredential))
        {
            var unavailable = new RefreshLicenseResponse
            {
                Refreshed = false,
                Status = StringTable.Text179(),
                Message = StringTable.Text321()
            };

            unavailable.LicenseStatus = await GetStatusAsync(ct).ConfigureAwait(false);

            return unavailable;
        }

        string installationId = await EnsureInstallationIdAsync(ct).ConfigureAwait(false);

        // Disposed when the method returns, including when it returns from the retry hand-off.
        using var client = CreateHttpClient();

        var request = new LicenseRefreshApiRequest
        {
            InstallationId = installationId,
            RefreshCredential = refreshCredential,
            Fingerprint = ToMachineFingerprint(NativeEngine.GetMachineFingerprint()),
            BuildIdentity = CreateBuildIdentity()
        };

        HttpResponseMessage response;

        try
        {
            response = await client.PostAsJsonAsync(
                    StringTable.Text322(),
                    request,
                    LicenseJsonContext.Default.LicenseRefreshApiRequest,
                    ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (IsRetryable(ex, ct))
        {
            return await RefreshAsync(StringTable.Text308(), ct).ConfigureAwait(false);
        }

        // Disposes the response on every branch below.
        using (response)
        {
            // Gone is checked before the success test because it is not a success code and would
            // otherwise be handled as a failure.
            if (response.StatusCode == HttpStatusCode.Gone)
            {
                return await SendHeartbeatAsync(ct).ConfigureAwait(false);
            }

            if (!response.IsSuccessStatusCode)
            {
                var failure = await LicenseFailure.FromResponseAsync(response, ct).ConfigureAwait(false);

                if (failure.IsAuthoritative)
                {
                    return await ProcessRefreshAsync(failure, ct).ConfigureAwait(false);
                }

                // Non-authoritative failures leave the stored credential and entitlement
                // unchanged.
                var rejected = new RefreshLicenseResponse
                {
                    Refreshed = false,
                    Status = StringTable.Text323(),
                    Message = failure.Describe(StringTable.Text294())
                };

                rejected.LicenseStatus = await GetStatusAsync(ct).ConfigureAwait(false);

                return rejected;
            }

            var activation = await response.Content.ReadFromJsonAsync(
                    LicenseJsonContext.Default.LicenseEnvelopeApiResponse,
                    ct)
                .ConfigureAwait(false);

            // A JSON null body is replaced with an empty envelope so the steps below still run.
            activation ??= new LicenseEnvelopeApiResponse();

            ApplyLicenseEnvelope(activation);

            // The stored credential is replaced only when the server sends a non-blank one,
            // otherwise the existing file is kept.
            if (!string.IsNullOrWhiteSpace(activation.RefreshCredential))
            {
                await WriteLicenseFileAsync(activation.RefreshCredential, ct).ConfigureAwait(false);
            }

            await SaveLicenseAsync(activation.Entitlement, ct).ConfigureAwait(false);

            ReloadNoticeFile();

            var result = new RefreshLicenseResponse
            {
                Refreshed = true,
                Status = StringTable.Text324(),
                Message = StringTable.Text325()
            };

            // The status is read last, after the envelope, credential and entitlement have been
            // saved and the notice file reloaded.
            var status = await GetStatusAsync(ct).ConfigureAwait(false);
            result.LicenseStatus = status;

            return result;
        }
    }
}
