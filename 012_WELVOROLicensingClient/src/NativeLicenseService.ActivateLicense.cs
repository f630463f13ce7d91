/*
 * Activates a license against the configured licensing server and returns a RefreshLicenseResponse
 * whose Refreshed flag, status, message and license status describe the outcome. Every path,
 * whether no server is set, the request fails or the server rejects it, fills the response and
 * ends by calling GetStatusAsync, so callers get the current local status. Only a successful HTTP
 * reply changes stored state: the envelope is applied, the refresh credential and entitlement are
 * persisted, the notice file is reloaded and installation processing runs, in that order.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Engine.Native;
using WELVORO.Execution;
using Localization;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    private async Task<RefreshLicenseResponse> ActivateLicenseAsync(ActivateLicenseRequest request, CancellationToken cancellationToken = default)
    {
        RefreshLicenseResponse response = new RefreshLicenseResponse();

        // A null, empty or whitespace server URL skips the network entirely and reports no
        // refresh.
        if (string.IsNullOrWhiteSpace(licensingConfiguration.ServerUrl))
        {
            response.Refreshed = false;
            response.Status = StringTable.Text260();
            response.Message = StringTable.Text261();
            response.LicenseStatus = await GetStatusAsync(cancellationToken).ConfigureAwait(false);
            return response;
        }

        using HttpClient client = CreateHttpClient();
        // The installation id is resolved before posting because it is part of the activation
        // body.
        string installationId = await EnsureInstallationIdAsync(cancellationToken).ConfigureAwait(false);
        HttpResponseMessage pendingResponse = default;
        bool requestFailed = false;

        // Only exceptions that IsRetryable accepts for this token become a failure response; any
        // other exception, including ones it rejects, propagates to the caller.
        try
        {
            pendingResponse = await client.PostAsJsonAsync(
                    StringTable.Text262(),
                    new LicenseActivationApiRequest
                    {
                        LicenseKey = request.LicenseKey,
                        InstallationId = installationId,
                        InstallationName = request.InstallationName,
                        ProductId = licensingConfiguration.ProductId,
                        Fingerprint = ToMachineFingerprint(NativeEngine.GetMachineFingerprint()),
                        BuildIdentity = CreateBuildIdentity(),
                    },
                    LicenseJsonContext.Default.LicenseActivationApiRequest,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsRetryable(exception, cancellationToken))
        {
            requestFailed = true;
        }

        if (requestFailed)
        {
            response.Refreshed = false;
            response.Status = StringTable.Text263();
            response.Message = StringTable.Text264();
            response.LicenseStatus = await GetStatusAsync(cancellationToken).ConfigureAwait(false);
            return response;
        }

        using HttpResponseMessage httpResponse = pendingResponse;

        // A non-success reply returns before any stored license data is touched; 410 Gone gets a
        // fixed message, while any other code passes the response body through as the message.
        if (!httpResponse.IsSuccessStatusCode)
        {
            response.Refreshed = false;
            response.Status = StringTable.Text263();
            if (httpResponse.StatusCode == HttpStatusCode.Gone)
            {
                response.Message = StringTable.Text265();
            }
            else
            {
                response.Message = await ReadResponseBodyAsync2(httpResponse, cancellationToken).ConfigureAwait(false);
            }
            response.LicenseStatus = await GetStatusAsync(cancellationToken).ConfigureAwait(false);
            return response;
        }

        // A body that deserializes to null is replaced by a default envelope, so the following
        // steps still receive a non-null object.
        LicenseEnvelopeApiResponse responseEnvelope = await httpResponse.Content.ReadFromJsonAsync<LicenseEnvelopeApiResponse>(LicenseJsonContext.Default.LicenseEnvelopeApiResponse, cancellationToken).ConfigureAwait(false) ?? new LicenseEnvelopeApiResponse();
        ApplyLicenseEnvelope(responseEnvelope);
        await WriteLicenseFileAsync(responseEnvelope.RefreshCredential, cancellationToken).ConfigureAwait(false);
        await SaveLicenseAsync(responseEnvelope.Entitlement, cancellationToken).ConfigureAwait(false);
        ReloadNoticeFile();
        await ProcessInstallationAsync(request.InstallationName, cancellationToken).ConfigureAwait(false);

        // Refreshed is set to true only after every persistence step above has completed without
        // throwing.
        response.Refreshed = true;
        response.Status = StringTable.Text266();
        response.Message = StringTable.Text267();
        response.LicenseStatus = await GetStatusAsync(cancellationToken).ConfigureAwait(false);
        return response;
    }
}
