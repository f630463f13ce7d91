/*
 * Assembles the status response for a denied license by reading the stored signed entitlement,
 * extracting its payload and copying its identifiers into a response marked enabled and activated
 * but not valid. Suspended denials get a different status text and error code than other denials.
 */
using System.Text.Json;
using LicenseDenialCodes;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    /// <summary>
    /// Builds the status reported for a denied license from the locally stored signed entitlement.
    /// Storage and parsing failures are logged and leave the entitlement details empty.
    /// </summary>
    private async Task<WELVORO.Execution.NativeLicenseStatusResponse> CheckLicenseStatusAsync(LicenseDenial denial, CancellationToken cancellationToken)
    {
        // Both start null so that a failed read still yields a response, with the entitlement
        // fields left blank.
        SignedLicenseEnvelope? signed = null;
        LicenseEntitlementPayload? payload = null;
        try
        {
            signed = await RequestLicenseAsync(cancellationToken).ConfigureAwait(false);
            // ReadPayload runs only when an envelope was returned; a null envelope leaves payload
            // null.
            payload = signed?.ReadPayload();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or FormatException or ArgumentException)
        {
            // Only these I/O, access, JSON, format and argument failures are swallowed; any other
            // exception, including cancellation, reaches the caller.
            logger.LogDebug(ex, StringTable.Text284());
        }

        // Only the Suspended kind selects the first Status and ErrorCode texts; every other denial
        // kind gets the alternate pair.
        bool suspended = denial.Kind == LicenseDenialKind.Suspended;
        return new WELVORO.Execution.NativeLicenseStatusResponse
        {
            Enabled = true,
            Activated = true,
            Valid = false,
            DenialCode = denial.Code,
            Status = suspended ? StringTable.Text131() : StringTable.Text132(),
            Error = LicenseDenialMessages.GetDenialMessage(denial.Kind, denial.Code),
            ErrorCode = suspended ? StringTable.Text286() : StringTable.Text285(),
            AccountUrl = TryGetAccountUrl(),
            LicenseId = NullIfBlank(payload?.LicenseId),
            InstallationId = NullIfBlank(payload?.InstallationId),
            SeatId = NullIfBlank(payload?.SeatId),
            Edition = NullIfBlank(payload?.Edition),
            ProductId = NullIfBlank(payload?.ProductId),
            KeyId = NullIfBlank(signed?.KeyId),
            InstallationName = await LoadEntitlementJsonAsync(cancellationToken).ConfigureAwait(false)
        };
    }
}
