/*
 * Reads or changes the user's trading settings on the licensing server, one call at a time behind
 * the shared refresh gate. Licensing must be enabled with a server URL, and the license must be
 * activated with a key id; the stored license file then becomes the refresh credential, sent
 * together with the installation id. A value for confirmOnLive turns the POST into a PUT carrying
 * that value. Reads fall back to an empty response tagged with an outcome, while writes throw when
 * they do not succeed.
 */
#nullable disable

using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Execution;
using Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    public async Task<UserTradingSettingsRead> GetUserTradingSettingsAsync(
        CancellationToken cancellationToken,
        bool? confirmOnLive = null,
        string expectedUserId = null)
    {
        // The gate is released in the finally block, so early returns and exceptions never leave
        // it held.
        await refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Stays NotSignedIn when licensing is disabled, no server URL is set, or the license
            // is not ready and no key file exists.
            var outcome = UserTradingSettingsReadOutcome.NotSignedIn;
            try
            {
                if (licensingConfiguration.Enabled
                    && !string.IsNullOrWhiteSpace(licensingConfiguration.ServerUrl))
                {
                    var status = await GetStatusAsync(cancellationToken).ConfigureAwait(false);
                    var ready = status.Activated
                                && !string.IsNullOrWhiteSpace(status.KeyId);
                    var accessToken = ready
                        ? await ReadLicenseFileAsync(cancellationToken).ConfigureAwait(false)
                        : null;
                    // A key file without an activated status counts as a failure, not as a
                    // signed-out user.
                    if (!ready && File.Exists(GetKeyPath()))
                        outcome = UserTradingSettingsReadOutcome.Failed;

                    if (!string.IsNullOrWhiteSpace(accessToken))
                    {
                        // Set before sending, so an error status or a rejected reply falls through
                        // as Failed.
                        outcome = UserTradingSettingsReadOutcome.Failed;
                        using var client = CreateHttpClient();
                        // Hitting this timeout raises TaskCanceledException while the caller's
                        // token is not cancelled, which the filter below catches.
                        client.Timeout = TimeSpan.FromSeconds(5);
                        var method = confirmOnLive.HasValue ? HttpMethod.Put : HttpMethod.Post;
                        using var request = new HttpRequestMessage(method, StringTable.Text329());
                        request.Content = JsonContent.Create(new LicenseUserTradingSettingsRequest
                        {
                            ConfirmOnLive = confirmOnLive,
                            RefreshCredential = accessToken,
                            ExpectedUserId = expectedUserId,
                            InstallationId = await EnsureInstallationIdAsync(cancellationToken).ConfigureAwait(false)
                        }, LicenseJsonContext.Default.LicenseUserTradingSettingsRequest);

                        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
                        if (response.IsSuccessStatusCode)
                        {
                            var licenseProjection = await response.Content
                                .ReadFromJsonAsync(LicenseJsonContext.Default.UserTradingSettingsResponse,
                                    cancellationToken).ConfigureAwait(false);
                            // A write with confirmOnLive true is accepted only if UserId equals
                            // expectedUserId ordinally, LiveConfirmationConfigured is true and
                            // ConfirmOnLive is true.
                            if (licenseProjection is not null
                                && !string.IsNullOrWhiteSpace(licenseProjection.UserId)
                                && (licenseProjection.ConfirmOnLive || licenseProjection.LiveConfirmationConfigured)
                                && (!confirmOnLive.HasValue
                                    || (string.Equals(licenseProjection.UserId, expectedUserId, StringComparison.Ordinal)
                                        && licenseProjection.LiveConfirmationConfigured
                                        && licenseProjection.ConfirmOnLive == confirmOnLive.Value)))
                            {
                                return new UserTradingSettingsRead(licenseProjection, UserTradingSettingsReadOutcome.Read);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or IOException
                                        or UnauthorizedAccessException or CryptographicException
                                        || ex is TaskCanceledException
                                        && !cancellationToken.IsCancellationRequested)
            {
                // Cancellation requested by the caller and exception types outside the filter
                // propagate unchanged; filtered failures make writes throw with the cause
                // attached.
                if (confirmOnLive.HasValue)
                    throw new InvalidOperationException(StringTable.Text330(), ex);

                return new UserTradingSettingsRead(new UserTradingSettingsResponse(), UserTradingSettingsReadOutcome.Failed);
            }

            // Reaching here means no accepted reply, so a write fails loudly instead of returning
            // an outcome.
            if (confirmOnLive.HasValue)
                throw new InvalidOperationException(StringTable.Text331());

            // A read returns an empty response with NotSignedIn or Failed.
            return new UserTradingSettingsRead(new UserTradingSettingsResponse(), outcome);
        }
        finally
        {
            refreshGate.Release();
        }
    }
}
