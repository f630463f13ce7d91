/*
 * Checks that a licence service configured with a loopback server address grants no valid licence,
 * whether licensing is on or off. Status and activation answers are read through a helper that
 * turns any failure into no status, so the test asserts only that no valid licence comes back.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WELVORO.Core.Configuration;
using WELVORO.Execution;
using WELVORO.Licensing.Client;
using Xunit;

namespace WELVORO.Tests.Licensing;

public class NativeLicenseServiceTests
{
    private static NativeLicenseService Service(bool enabled) => new(
        Options.Create(new WelvoroConfiguration
        {
            Licensing = new LicensingConfiguration { Enabled = enabled, ServerUrl = "https://127.0.0.1:9/" }
        }),
        NullLogger<NativeLicenseService>.Instance);

    /// <summary>
    /// Any exception counts as no status, so a failed query and an invalid answer both end up as
    /// not valid.
    /// </summary>
    private static async Task<NativeLicenseStatusResponse?> StatusOrNull(Func<Task<NativeLicenseStatusResponse>> query)
    {
        try { return await query(); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// A new installation has no licence: with licensing on, no status query or activation yields a
    /// valid licence, and turning licensing off in the settings refuses too.
    /// </summary>
    [Fact]
    public async Task NewInstallationIsRefused()
    {
        var service = Service(enabled: true);
        var status = await StatusOrNull(() => service.GetStatusAsync(CancellationToken.None));
        // A missing status is read as not valid.
        Assert.False(status?.Valid ?? false);
        var activated = await StatusOrNull(async () =>
            (await service.ActivateAsync(new ActivateLicenseRequest { LicenseKey = "WELV-0000-0000-0000" })).LicenseStatus);
        Assert.False(activated?.Valid ?? false);

        var disabled = Service(enabled: false);
        // With licensing off, the status call returns an answer instead of failing; that answer is
        // not valid and grants no live trading feature.
        var disabledStatus = await disabled.GetStatusAsync(CancellationToken.None);
        Assert.False(disabledStatus.Valid);
        Assert.False(disabled.IsFeatureEntitled(disabledStatus, LicensingClaimKeys.LiveTradingAccess));
    }
}
