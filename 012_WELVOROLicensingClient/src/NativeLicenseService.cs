/*
 * Turns native engine results, signed license envelopes and local configuration into license
 * status responses, and decides when a refreshed license should be requested. Native calls that
 * fail because the engine library is missing, mismatched or unsupported are caught and turned into
 * null results, so callers fall back to other paths instead of failing. CreateBuildIdentity
 * gathers the build facts that the validation request, the integrity check and the status
 * responses then use. ShouldAttemptRefresh and IsFeatureEntitled only read a status that was built
 * earlier, so they can run at any time.
 */
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using WELVORO.Core.Configuration;
using WELVORO.Engine.Native;
using WELVORO.Execution;
using Microsoft.Extensions.Logging;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    /// <summary>
    /// Returns per-component comparison results against the stored fingerprint. It returns null,
    /// not an empty list, when the native fingerprint cannot be read, so callers can tell "not
    /// compared" apart from "no components".
    /// </summary>
    private List<LicenseHardwareComponentStatus>? CompareHardware(LicenseHardwareFingerprint fingerprint)
    {
        try
        {
            return LicenseHardwareComponents.Compare(
                ToMachineFingerprint(NativeEngine.GetMachineFingerprint()),
                fingerprint);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or PlatformNotSupportedException or NativeEngineException)
        {
            // Logged at debug level only, because a missing native engine is treated as an
            // expected condition here.
            this.logger.LogDebug(
                ex,
                "Native machine fingerprint is unavailable. Hardware components were not compared.");
            return null;
        }
    }

    public bool IsFeatureEntitled(NativeLicenseStatusResponse status, string featureKey)
    {
        ArgumentNullException.ThrowIfNull(status);
        // All three conditions must hold, and feature keys match without regard to case, so
        // "Export" and "export" are the same entitlement.
        return status.Enabled
            && status.Valid
            && status.EntitledFeatures.Contains(featureKey, StringComparer.OrdinalIgnoreCase);
    }

    public bool ShouldAttemptRefresh(NativeLicenseStatusResponse status, DateTime? nowUtc = null)
    {
        // Refresh is never attempted when licensing is disabled, when the status was never
        // activated, or when no server URL is configured.
        if (!this.licensingConfiguration.Enabled)
            return false;

        if (!status.Activated || string.IsNullOrWhiteSpace(this.licensingConfiguration.ServerUrl))
            return false;

        // An invalid status, or one without a refresh deadline, always asks for a refresh.
        if (!status.Valid)
            return true;

        if (!status.RefreshRequiredAtUtc.HasValue)
            return true;

        // The nowUtc parameter lets callers pass a fixed clock. When it is omitted, the current
        // UTC time is used.
        DateTime now = nowUtc ?? DateTime.UtcNow;
        DateTime refreshRequiredAtUtc = status.RefreshRequiredAtUtc.Value;
        if (now >= refreshRequiredAtUtc)
            return true;

        // Math.Max keeps the interval at least one hour, so a configured 0 becomes 1. For example,
        // with a 24-hour interval, a license issued 25 hours ago triggers a refresh even before
        // its deadline.
        if (status.IssuedAtUtc.HasValue &&
            now - status.IssuedAtUtc.Value >= TimeSpan.FromHours(Math.Max(1, this.licensingConfiguration.RefreshIntervalHours)))
            return true;

        // Also refreshes inside the warning window before expiry. For example, with a 24-hour
        // window, a license expiring in 10 hours returns true. An expiry that has already passed
        // gives a negative gap, which also returns true.
        if (status.ExpiresAtUtc.HasValue &&
            status.ExpiresAtUtc.Value - now <= TimeSpan.FromHours(Math.Max(1, this.licensingConfiguration.WarningWindowHours)))
            return true;

        return false;
    }

    private HttpClient CreateHttpClient()
    {
        Uri baseUri = BuildServerUri();
        // Redirects are not followed, so any 3xx reply comes back to the caller as the response
        // itself.
        HttpClientHandler handler = new HttpClientHandler
        {
            AllowAutoRedirect = false
        };

        HttpClient client = new HttpClient(handler)
        {
            BaseAddress = baseUri,
            Timeout = TimeSpan.FromSeconds(30)
        };

        string version = typeof(NativeLicenseService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"WELVORO.LicensingClient/{version}");
        return client;
    }

    private NativeLicenseStatusResponse? ValidateLicenseStatus()
    {
        // Both gates must pass before the native engine is asked to honour a developer override.
        // Otherwise null sends the caller back to the normal flow.
        if (!this.licensingConfiguration.AllowDeveloperOverride)
            return null;

        if (!IsOverrideAllowed())
            return null;

        try
        {
            BuildIdentitySnapshot buildIdentity = this.CreateBuildIdentity();
            // The proof fields are sent empty because this path relies only on the override flag,
            // not on a signed native proof.
            NativeLicenseStatus status = NativeEngine.ValidateLicense(
                new NativeLicenseValidationRequest
                {
                    ValidationTimeUtc = DateTime.UtcNow,
                    DeveloperOverride = true,
                    CurrentBuildChannel = buildIdentity.BuildChannel,
                    CurrentProductVersion = buildIdentity.ProductVersion,
                    NativeProofAlgorithm = string.Empty,
                    NativeProofKeyId = string.Empty,
                    NativeProofPayloadBase64 = string.Empty,
                    NativeProofSignatureBase64 = string.Empty
                });

            // The override counts only if the native engine confirms it. A request the engine
            // ignored yields null.
            if (!status.DeveloperOverrideActive)
                return null;

            return new NativeLicenseStatusResponse
            {
                Enabled = true,
                Activated = status.HasEntitlement,
                Valid = status.IsValid,
                OfflineAllowed = status.OfflineAllowed,
                DeveloperOverrideActive = status.DeveloperOverrideActive,
                Status = status.IsValid ? "active" : "blocked",
                IntegrityStatus = status.IsValid ? "ok" : "invalid",
                ErrorCode = status.IsValid ? null : NullIfBlank(status.ErrorCode) ?? "license_invalid",
                Error = status.IsValid ? null : "The native license engine rejected the license.",
                LicenseId = status.LicenseId,
                InstallationId = status.InstallationId,
                Edition = status.Edition,
                RequiredHardwareMatches = status.RequiredHardwareMatches,
                MatchedHardwareComponents = status.MatchedHardwareComponents,
                HostSignatureValid = status.HostSignatureValid,
                DllSignatureValid = status.DllSignatureValid,
                BuildManifestValid = status.BuildManifestValid,
                HostSignerThumbprint = buildIdentity.HostSigningThumbprint,
                DllSignerThumbprint = buildIdentity.DllSigningThumbprint
            };
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or PlatformNotSupportedException or NativeEngineException)
        {
            this.logger.LogWarning(
                ex,
                "Native licensing developer override was requested, but the native engine is unavailable. Falling back to the normal attested status flow.");
            return null;
        }
    }

    /// <summary>
    /// A status for when licensing is off. All fields not set here keep their defaults.
    /// </summary>
    private static NativeLicenseStatusResponse CreateDisabledStatus()
    {
        return new NativeLicenseStatusResponse
        {
            Enabled = false,
            Status = "no_license",
            IntegrityStatus = "unbound"
        };
    }

    /// <summary>
    /// Builds a blocked status that still carries every payload field, so callers can show license
    /// details alongside errorMessage. Valid is always false here.
    /// </summary>
    private NativeLicenseStatusResponse CreateEntitledStatus(
        LicenseEntitlementPayload payload,
        string fingerprint,
        BuildIdentitySnapshot buildIdentity,
        string errorMessage)
    {
        // Offline use is allowed only when the claim is present and true. A missing claim counts
        // as false.
        bool offlineAllowed = payload.Claims.TryGetValue("offline_allowed", out bool offline) && offline;
        return new NativeLicenseStatusResponse
        {
            Enabled = true,
            Activated = true,
            Valid = false,
            OfflineAllowed = offlineAllowed,
            Status = "blocked",
            IntegrityStatus = "invalid",
            LicenseId = payload.LicenseId,
            InstallationId = payload.InstallationId,
            SeatId = payload.SeatId,
            Edition = payload.Edition,
            ProductId = payload.ProductId,
            KeyId = fingerprint,
            ErrorCode = "license_invalid",
            Error = errorMessage,
            IssuedAtUtc = payload.IssuedAtUtc,
            RefreshRequiredAtUtc = payload.RefreshRequiredAtUtc,
            ExpiresAtUtc = payload.ExpiresAtUtc,
            HostSignerThumbprint = buildIdentity.HostSigningThumbprint,
            DllSignerThumbprint = buildIdentity.DllSigningThumbprint,
            EntitledFeatures = GetEnabledClaimNames(payload),
            Limits = new Dictionary<string, int>(payload.Limits, StringComparer.OrdinalIgnoreCase)
        };
    }

    private NativeLicenseValidationRequest CreateValidationRequest(
        LicenseEntitlementPayload payload,
        SignedLicenseEnvelope envelope,
        BuildIdentitySnapshot buildIdentity,
        bool hasHostBindingState)
    {
        return new NativeLicenseValidationRequest
        {
            ValidationTimeUtc = DateTime.UtcNow,
            DeveloperOverride = this.licensingConfiguration.AllowDeveloperOverride && IsOverrideAllowed(),
            CurrentBuildChannel = buildIdentity.BuildChannel,
            CurrentProductVersion = buildIdentity.ProductVersion,
            NativeProofAlgorithm = envelope.NativeProofAlgorithm,
            NativeProofKeyId = envelope.NativeProofKeyId,
            NativeProofPayloadBase64 = envelope.NativeProofPayloadBase64,
            NativeProofSignatureBase64 = envelope.NativeProofSignatureBase64
        };
    }

    private bool VerifySignature(SignedLicenseEnvelope envelope)
    {
        // Picks the first configured key whose normalized algorithm equals the envelope's
        // normalized algorithm.
        LicensingPublicKeyConfiguration? matchingKey = this.licensingConfiguration.PublicKeys.FirstOrDefault(
            key => string.Equals(
                LicenseSigning.NormalizeAlgorithm(key.Algorithm),
                LicenseSigning.NormalizeAlgorithm(envelope.Algorithm),
                StringComparison.Ordinal));
        if (matchingKey is null)
        {
            this.logger.LogWarning(
                "No configured licensing public key matches envelope key '{KeyId}'.",
                envelope.KeyId);
            return false;
        }

        if (string.IsNullOrWhiteSpace(matchingKey.PublicKey))
        {
            this.logger.LogWarning(
                "Configured licensing public key '{KeyId}' does not include public key material.",
                envelope.KeyId);
            return false;
        }

        // Repeats the algorithm comparison on the chosen key before it is passed to VerifyData.
        string algorithm = LicenseSigning.NormalizeAlgorithm(matchingKey.Algorithm);
        if (!string.Equals(algorithm, LicenseSigning.NormalizeAlgorithm(envelope.Algorithm), StringComparison.Ordinal))
            return false;

        try
        {
            // Any exception, including malformed base64 in the payload or signature, is logged and
            // reported as a failed verification rather than thrown.
            return LicenseSigning.VerifyData(
                algorithm,
                matchingKey.PublicKey,
                Convert.FromBase64String(envelope.PayloadBase64),
                Convert.FromBase64String(envelope.SignatureBase64));
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(
                ex,
                "Failed to verify the license server response with the configured public key material.");
            return false;
        }
    }

    private static void ImportPublicKey(RSA rsa, string keyMaterial)
    {
        // Text starting with "-----BEGIN" is read as PEM. Anything else is decoded as base64 DER
        // SubjectPublicKeyInfo, and invalid base64 throws FormatException to the caller.
        string trimmed = keyMaterial.Trim();
        if (trimmed.StartsWith("-----BEGIN", StringComparison.Ordinal))
        {
            rsa.ImportFromPem(trimmed.AsSpan());
            return;
        }

        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(trimmed), out _);
    }

    private bool CheckIntegrity(BuildIdentitySnapshot buildIdentity)
    {
        // With enforcement off, integrity always passes. With it on, a missing manifest in the
        // application base directory fails without logging.
        if (!this.licensingConfiguration.EnforceIntegrityChecks)
            return true;

        string manifestPath = Path.Combine(AppContext.BaseDirectory, this.licensingConfiguration.BuildManifestFileName);
        if (!File.Exists(manifestPath))
            return false;

        try
        {
            string json = File.ReadAllText(manifestPath);
            // Read and validation errors are logged and count as failed integrity.
            return IsBuildIdentityValid(json, buildIdentity);
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(ex, "Failed to verify the signed build manifest.");
            return false;
        }
    }

    internal BuildIdentitySnapshot CreateBuildIdentity()
    {
        Assembly? entryAssembly = Assembly.GetEntryAssembly();
        // ProcessPath can be null, and is then stored as an empty string.
        string hostPath = Environment.ProcessPath ?? string.Empty;
        string dllPath = NativeEngine.GetLibraryPath();
        string managedAssemblyPath = ResolveLicensePath(entryAssembly, hostPath);
        string productVersion = entryAssembly?.GetName().Version?.ToString() ?? "1.0.0";
        NativeBuildIdentity nativeIdentity = NativeEngine.GetBuildIdentity();
        // Each hash is kept only when the native engine reports the matching item as bound, and
        // each signer thumbprint only when its signature is valid. Otherwise the field is an empty
        // string.
        return new BuildIdentitySnapshot
        {
            ProductVersion = productVersion,
            BuildChannel = this.licensingConfiguration.BuildChannel,
            HostPath = hostPath,
            HostFileHash = nativeIdentity.HostBound ? nativeIdentity.HostFileHash : string.Empty,
            ManagedAssemblyPath = managedAssemblyPath,
            ManagedAssemblyFileHash = nativeIdentity.ManagedAssemblyBound ? nativeIdentity.ManagedAssemblyFileHash : string.Empty,
            DllPath = dllPath,
            DllFileHash = nativeIdentity.DllBound ? nativeIdentity.DllFileHash : string.Empty,
            PackageManifestHash = nativeIdentity.PackageBound ? nativeIdentity.PackageManifestHash : string.Empty,
            HostSigningThumbprint = nativeIdentity.HostSignatureValid ? nativeIdentity.HostSigningThumbprint : string.Empty,
            DllSigningThumbprint = nativeIdentity.DllSignatureValid ? nativeIdentity.DllSigningThumbprint : string.Empty,
            StorePackageFamilyName = nativeIdentity.StorePackageFamilyName
        };
    }
}
