/*
 * Gates protected native work on the licence. CheckStatusAsync reads the licence status and, when
 * asked, refreshes it with a heartbeat. EnsureFeatureEntitled then logs and throws
 * UnauthorizedAccessException when licensing is enabled but the feature is not entitled.
 * ResolveEffectiveLimit reads a positive plan limit from the status's Limits.
 */
using Microsoft.Extensions.Logging;
using WELVORO.Core.Configuration;
using WELVORO.Licensing.Client;
using NativeLicenseStatusResponse = WELVORO.Execution.NativeLicenseStatusResponse;

namespace WELVORO.Api.Services;

/// <summary>
/// Checks the native licence before protected work runs: a feature must be entitled on a valid
/// licence, and plan limits (Limits of the status) cap the work's size.
/// </summary>
public sealed partial class NativeWorkloadProtectionService
{
    /// <summary>
    /// Key looked up in the status's Limits dictionary for the genetic population size.
    /// </summary>
    private const string GeneticPopulationLimit = "geneticPopulationSize";

    public NativeWorkloadProtectionService(
        WelvoroConfiguration configuration,
        NativeLicenseService nativeLicenseService,
        ILogger<NativeWorkloadProtectionService> logger)
    {
        // A missing Licensing section means default settings, and their Enabled flag then decides
        // RequiresProtection.
        _licensingConfiguration = configuration.Licensing ?? new LicensingConfiguration();
        _nativeLicenseService = nativeLicenseService;
        _logger = logger;
    }

    /// <summary>Protection applies whenever licensing is enabled.</summary>
    private bool RequiresProtection => _licensingConfiguration.Enabled;

    public async Task<NativeLicenseStatusResponse> CheckStatusAsync(string productCode, string featureCode, bool refresh, CancellationToken cancellationToken)
    {
        var status = await _nativeLicenseService.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        // Sends a heartbeat only when the caller asks for a refresh and the licence service judges
        // one worthwhile. The heartbeat's licence status then replaces the status read first.
        if (refresh && _nativeLicenseService.ShouldAttemptRefresh(status))
            status = (await _nativeLicenseService.HeartbeatAsync(cancellationToken).ConfigureAwait(false)).LicenseStatus;
        return status;
    }

    public void EnsureFeatureEntitled(NativeLicenseStatusResponse entitlement, string productCode, string featureCode)
    {
        // With licensing disabled, every feature passes, even on an invalid licence.
        if (!RequiresProtection || _nativeLicenseService.IsFeatureEntitled(entitlement, featureCode))
            return;
        RecordDenial(productCode, featureCode, entitlement);
        // The denial is logged before the exception is thrown, so a caller that swallows the
        // exception still leaves a trace.
        throw Denied(entitlement, featureCode, $"The native licence does not entitle {productCode} to {featureCode}.");
    }

    /// <summary>
    /// A missing key, or a value of zero or less, means no limit: 500 gives 500, while 0 gives
    /// null.
    /// </summary>
    private static int? ResolveEffectiveLimit(NativeLicenseStatusResponse entitlement, string limitKey) =>
        entitlement.Limits.TryGetValue(limitKey, out var limit) && limit > 0 ? limit : null;

    /// <summary>
    /// Falls back to the error code when the status carries no denial code.
    /// </summary>
    private void RecordDenial(string reason, string feature, NativeLicenseStatusResponse entitlement) =>
        _logger.LogWarning("Native workload refused for {Reason}: feature {Feature}, licence status {Status}, denial {DenialCode}.",
            reason, feature, entitlement.Status, entitlement.DenialCode ?? entitlement.ErrorCode);

    /// <summary>
    /// The status's own error text is appended after the message when it is present.
    /// </summary>
    private static UnauthorizedAccessException Denied(NativeLicenseStatusResponse entitlement, string feature, string message) =>
        new(string.IsNullOrWhiteSpace(entitlement.Error) ? message : message + " " + entitlement.Error);
}

/// <summary>Licence features that protected native work requires.</summary>
public enum RequiredActiveLicenseFeature
{
    ProtectedNativeWorkload
}

/// <summary>The licence protection that portfolio optimization runs under.</summary>
public interface IPortfolioOptimizationNativeWorkloadProtection
{
}
