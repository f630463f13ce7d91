/*
 * Provides three async license operations: a serialized silent refresh, a trading-settings lookup
 * by key, and a check on whether this process may host the tick communications channel. The
 * refresh runs a caller-supplied callback under refreshGate, turning a LicenseStatusException into
 * a response that carries the current license status. The host check reads the license status and
 * refreshes the acceptance cache before testing cacheKey.
 */
using System;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Execution;
using LicenseDenialCodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WELVORO.Licensing.Client;

/// <summary>
/// Service that manages native license activation and verification
/// </summary>
public sealed partial class NativeLicenseService
{
    public async Task<RefreshLicenseResponse> AttemptSilentRefreshAsync(
        Func<Task<RefreshLicenseResponse>> refreshCallback,
        CancellationToken cancellationToken = default)
    {
        // The wait sits before the try, so a cancelled wait throws without reaching the finally
        // and the gate is released only after it was acquired.
        await this.refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            RefreshLicenseResponse r = await refreshCallback.Invoke().ConfigureAwait(false);
            return r;
        }
        catch (LicenseStatusException ex)
        {
            this.logger.LogWarning(Localization.StringTable.Text327(), ex.Status);
            RefreshLicenseResponse r2 = new RefreshLicenseResponse();
            r2.Status = Localization.StringTable.Text179();
            r2.Message = ex.Message;
            // The status is read while the gate is still held, so no other refresh runs in
            // between.
            NativeLicenseStatusResponse s = await this.GetStatusAsync(cancellationToken).ConfigureAwait(false);
            r2.LicenseStatus = s;
            return r2;
        }
        finally
        {
            this.refreshGate.Release();
        }
    }

    public async Task<UserTradingSettingsResponse> GetUserTradingSettingsAsync(
        string? key = null,
        bool useCache = false,
        CancellationToken cancellationToken = default)
    {
        // Although key defaults to null, a null or whitespace key throws ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(key, Localization.StringTable.Text326());
        var settings = (await this.GetUserTradingSettingsAsync(cancellationToken, useCache, key).ConfigureAwait(continueOnCapturedContext: false)).Settings;
        return settings;
    }

    public async Task<bool> TryAcquireTickCommunicationsChannelHostAsync(CancellationToken cancellationToken = default)
    {
        var acquired = false;
        // Disabled licensing or a blank server URL returns false without asking for status.
        if (!this.licensingConfiguration.Enabled
            || string.IsNullOrWhiteSpace(this.licensingConfiguration.ServerUrl))
        {
            acquired = false;
        }
        else
        {
            var s = await this.GetStatusAsync(cancellationToken).ConfigureAwait(false);
            if (!s.Activated)
            {
                acquired = false;
            }
            else if (s.DeveloperOverrideActive)
            {
                // A developer override never acquires the host, even on an activated license.
                acquired = false;
            }
            else
            {
                this.UpdateAcceptanceCache(s.LicenseId, s.InstallationId);
                // The result is true only if cacheKey is non-null after the cache update.
                acquired = this.cacheKey != null;
            }
        }

        return acquired;
    }
}
