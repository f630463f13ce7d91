/*
 * Activates this installation with the licensing server by posting installation, product,
 * machine-fingerprint and build-identity data, then returns either the issued license envelope or,
 * for one recognized conflict, only an account license id.
 */
using WELVORO.Engine.Native;
using WELVORO.Execution;
using LicenseDenialCodes;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    /// <summary>
    /// On every path that does not throw, exactly one tuple member is non-null: the envelope on
    /// success, or the account license id on the recognized conflict.
    /// </summary>
    public async Task<(LicenseEnvelopeApiResponse? Envelope, string? AccountLicenseId)> ActivateAsync(HttpClient client, string installationId, string installationName, CancellationToken cancellationToken)
    {
        using var response = await client.PostAsJsonAsync(Localization.StringTable.Text256(), new LicenseActivationApiRequest
        {
            InstallationId = installationId,
            InstallationName = installationName,
            ProductId = licensingConfiguration.ProductId,
            Fingerprint = ToMachineFingerprint(NativeEngine.GetMachineFingerprint()),
            BuildIdentity = CreateBuildIdentity(),
        }, LicenseJsonContext.Default.LicenseActivationApiRequest, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Failure details are read from the response body before the status and code are
            // checked.
            var failure = await LicenseFailure.FromResponseAsync(response, cancellationToken).ConfigureAwait(false);
            // Only a 409 whose failure code matches this table string is not treated as an error.
            if (response.StatusCode == HttpStatusCode.Conflict && failure.Code == Localization.StringTable.Text257())
            {
                return (null, failure.AccountLicenseId);
            }
            // Every other failure throws, including a 409 with a different code.
            throw new InvalidOperationException(failure.Describe(Localization.StringTable.Text258()));
        }
        // A body that deserializes to null, such as the JSON literal null, throws instead of
        // returning a null envelope.
        var envelope = await response.Content.ReadFromJsonAsync<LicenseEnvelopeApiResponse>(LicenseJsonContext.Default.LicenseEnvelopeApiResponse, cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException(Localization.StringTable.Text259());
        return (envelope, null);
    }
}
