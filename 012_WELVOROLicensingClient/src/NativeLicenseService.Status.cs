/*
 * Builds the license status report. If licensing is disabled it returns a disabled status, and if
 * a cached record is found it defers to that record. Otherwise it requests a signed license
 * envelope, decodes its payload, checks the envelope signature and build integrity, and asks the
 * native engine to validate the license. The engine's flags are combined with package family and
 * signing thumbprint checks to give signature and manifest results, overall validity, a status and
 * an error. Expected failures while reading, decoding or loading the native engine become error
 * responses instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Engine.Native;
using WELVORO.Execution;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    public async Task<NativeLicenseStatusResponse> GetStatusAsync(CancellationToken cancellationToken)
    {
        if (!licensingConfiguration.Enabled)
        {
            return CreateDisabledStatus();
        }

        // A non-null cached record ends the method before any envelope is requested; the native
        // engine is probed first, then the status comes from that record.
        var cachedDenial = await LoadCachedLicenseAsync(cancellationToken).ConfigureAwait(false);
        if (cachedDenial != null)
        {
            ProbeNativeEngine();
            return await CheckLicenseStatusAsync(cachedDenial, cancellationToken).ConfigureAwait(false);
        }

        SignedLicenseEnvelope envelope;
        try
        {
            envelope = await RequestLicenseAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            // Only I/O, access and JSON failures are caught here, so any other exception from the
            // request escapes to the caller.
            logger.LogWarning(ex, StringTable.Text300());
            return BuildStatusResponse(StringTable.Text301(), true, null, ex.Message);
        }

        if (envelope == null)
        {
            // With no envelope, ValidateLicenseStatus gets the first chance to supply a response;
            // if it returns null, a fixed response with no license fields is returned.
            var validatedStatus = ValidateLicenseStatus();
            if (validatedStatus != null)
            {
                return validatedStatus;
            }

            ProbeNativeEngine();
            return new NativeLicenseStatusResponse
            {
                Enabled = true,
                Status = StringTable.Text171(),
                IntegrityStatus = StringTable.Text159(),
                ErrorCode = StringTable.Text174(),
                Error = StringTable.Text175()
            };
        }

        LicenseEntitlementPayload payload;
        try
        {
            payload = envelope.ReadPayload();
        }
        catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is ArgumentException)
        {
            // A payload that cannot be decoded yields an error response that still carries the
            // envelope's key id.
            logger.LogWarning(ex, StringTable.Text302());
            return BuildStatusResponse(StringTable.Text303(), true, envelope.KeyId, ex.Message);
        }

        // Signature and integrity are evaluated before the native call so their results can decide
        // the fallback if the engine cannot be loaded.
        bool envelopeAccepted = VerifySignature(envelope);
        var buildIdentity = CreateBuildIdentity();
        bool identityValid = CheckIntegrity(buildIdentity);

        NativeLicenseStatus nativeStatus;
        try
        {
            nativeStatus = NativeEngine.ValidateLicense(CreateValidationRequest(payload, envelope, buildIdentity, identityValid));
        }
        catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException || ex is PlatformNotSupportedException || ex is NativeEngineException)
        {
            logger.LogWarning(ex, StringTable.Text304());
            // When the native engine is unavailable, the payload alone can produce an entitled
            // status only if both the envelope signature and the build integrity checks passed.
            if (!envelopeAccepted || !identityValid)
            {
                return BuildStatusResponse(StringTable.Text303(), true, envelope.KeyId, ex.Message);
            }

            return CreateEntitledStatus(payload, envelope.KeyId, buildIdentity, ex.Message);
        }

        // The cached record is read a second time, and a hit still overrides the results computed
        // above.
        var denial = await LoadCachedLicenseAsync(cancellationToken).ConfigureAwait(false);
        if (denial != null)
        {
            ProbeNativeEngine();
            return await CheckLicenseStatusAsync(denial, cancellationToken).ConfigureAwait(false);
        }

        DateTime now = DateTime.UtcNow;
        bool familyMatches = MatchesFamily(payload.StorePackageFamilyName, buildIdentity.StorePackageFamilyName);

        // Each signature flag needs the engine's flag and a package family match. The thumbprint
        // comparison is bypassed only while a developer override is active.
        bool hostSignatureValid = nativeStatus.HostSignatureValid
            && familyMatches
            && (nativeStatus.DeveloperOverrideActive || MatchesOrBlank(payload.HostSigningThumbprint, buildIdentity.HostSigningThumbprint));

        bool dllSignatureValid = nativeStatus.DllSignatureValid
            && familyMatches
            && (nativeStatus.DeveloperOverrideActive || MatchesOrBlank(payload.DllSigningThumbprint, buildIdentity.DllSigningThumbprint));

        // Under a developer override the engine's manifest result stands alone; otherwise the
        // local integrity check must also pass.
        bool buildManifestValid = nativeStatus.DeveloperOverrideActive
            ? nativeStatus.BuildManifestValid
            : nativeStatus.BuildManifestValid & identityValid;

        string errorCode = ResolveStatusMessage(nativeStatus.ErrorCode, hostSignatureValid, dllSignatureValid, buildManifestValid);
        // Validity requires an accepted envelope, native validity and all three integrity flags
        // together; any single false makes the license invalid.
        bool valid = (envelopeAccepted && nativeStatus.IsValid) & hostSignatureValid & dllSignatureValid & buildManifestValid;
        string status = ResolveFailureReason(payload, envelopeAccepted, hostSignatureValid, dllSignatureValid, buildManifestValid, nativeStatus.IsValid, errorCode, now);
        string integrityStatus = hostSignatureValid & dllSignatureValid & buildManifestValid
            ? StringTable.Text173()
            : StringTable.Text199();

        // OfflineAllowed is true only when the claim exists and is true. A default
        // OnlineValidUntilUtc is reported as null. OfflineDaysRemaining floors the days left until
        // expiry and clamps the result at zero: 2.7 days gives 2, and -1.2 floors to -2, which
        // becomes 0. Limits are copied into a case-insensitive dictionary, and the error fields
        // are filled only when the license is invalid.
        var response = new NativeLicenseStatusResponse
        {
            Enabled = true,
            Activated = nativeStatus.HasEntitlement,
            Valid = valid,
            OfflineAllowed = payload.Claims.TryGetValue(StringTable.Text82(), out bool offlineAllowed) & offlineAllowed,
            DeveloperOverrideActive = nativeStatus.DeveloperOverrideActive,
            Status = status,
            IntegrityStatus = integrityStatus,
            LicenseId = payload.LicenseId,
            InstallationId = payload.InstallationId,
            SeatId = payload.SeatId,
            Edition = payload.Edition,
            ProductId = payload.ProductId,
            KeyId = envelope.KeyId,
            RefreshRequiredAtUtc = payload.RefreshRequiredAtUtc,
            ExpiresAtUtc = payload.ExpiresAtUtc,
            OnlineValidUntilUtc = payload.OnlineValidUntilUtc == default(DateTime) ? (DateTime?)null : payload.OnlineValidUntilUtc,
            AccountUrl = GetServerBaseUrl(),
            OfflineDaysRemaining = Math.Max((int)Math.Floor((payload.ExpiresAtUtc - now).TotalDays), 0),
            RequiredHardwareMatches = nativeStatus.RequiredHardwareMatches,
            MatchedHardwareComponents = nativeStatus.MatchedHardwareComponents,
            Limits = new Dictionary<string, int>(payload.Limits, StringComparer.OrdinalIgnoreCase),
            TotalHardwareComponents = 3,
            HardwareComponents = CompareHardware(payload.Fingerprint),
            EntitledFeatures = GetEnabledClaimNames(payload),
            HostSignatureValid = hostSignatureValid,
            DllSignatureValid = dllSignatureValid,
            BuildManifestValid = buildManifestValid,
            HostSignerThumbprint = buildIdentity.HostSigningThumbprint,
            DllSignerThumbprint = buildIdentity.DllSigningThumbprint,
            ErrorCode = valid ? null : NullIfBlank(errorCode),
            Error = valid ? null : DescribeError(status, errorCode),
            IssuedAtUtc = payload.IssuedAtUtc
        };

        // InstallationName is loaded last and set on the response that has already been built.
        response.InstallationName = await LoadEntitlementJsonAsync(cancellationToken).ConfigureAwait(false);
        return response;
    }
}
