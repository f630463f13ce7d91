/*
 * Builds the connection-status entries for the CQG and Rithmic direct venues that the desktop
 * shell shows. Both methods follow the same order: read the venue's section from _algosConfig,
 * check the customer release mode, then check the section's Enabled flag. Every path returns State
 * "disconnected"; only the Message changes between the release-excluded case and the disabled
 * case.
 */
using WELVORO.Core.Configuration;
using WELVORO.Core.Interfaces;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// Aggregates lightweight connection status for the desktop shell.
/// </summary>
public sealed partial class ConnectionsStatusService
{
    /// <summary>
    /// Reports CQG status as of checkedAtUtc, which the caller supplies and which is copied into
    /// LastCheckUtc rather than read from the clock.
    /// </summary>
    public async Task<ConnectionStatusDto> GetCqgStatusAsync(
        DateTime checkedAtUtc,
        System.Collections.Generic.IReadOnlyDictionary<string, LiveVenueSessionHealth>? liveSessionHealth = null,
        CancellationToken cancellationToken = default)
    {
        // A missing Cqg section falls back to a new CqgApiConfiguration, so the Enabled check
        // below never dereferences null.
        var cqg = _algosConfig.Cqg ?? new CqgApiConfiguration();
        // Release mode is checked before the Enabled flag, so when unshipped brokers are excluded
        // the configuration setting is never consulted.
        if (WELVORO.Api.Security.CustomerReleaseMode.AreUnshippedBrokersExcluded())
        {
            return new ConnectionStatusDto
            {
                Id = "cqg",
                Name = "CQG",
                Kind = "market-data",
                State = "disconnected",
                LastCheckUtc = checkedAtUtc,
                Message = "Direct CQG venue adapter is not yet shipped. Runaways activates it when catalog readiness and license entitlements pass; exchange rights travel with the licensed CQG account."
            };
        }
        // Reached only when release mode does not exclude the broker, so the message names the
        // configuration key to set.
        if (!cqg.Enabled)
        {
            return new ConnectionStatusDto
            {
                Id = "cqg",
                Name = "CQG",
                Kind = "market-data",
                State = "disconnected",
                LastCheckUtc = checkedAtUtc,
                Message = "CQG direct venue adapter is off. Set Algos:Cqg:Enabled to allow direct-venue selection."
            };
        }
        // Task.FromResult returns an already completed task, so this await finishes synchronously
        // and the result is the same DTO as the release-excluded case.
        return await Task.FromResult(new ConnectionStatusDto
        {
            Id = "cqg",
            Name = "CQG",
            Kind = "market-data",
            State = "disconnected",
            LastCheckUtc = checkedAtUtc,
            Message = "Direct CQG venue adapter is not yet shipped. Runaways activates it when catalog readiness and license entitlements pass; exchange rights travel with the licensed CQG account."
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Rithmic counterpart of GetCqgStatusAsync with the same timestamp handling and order of
    /// checks.
    /// </summary>
    public async Task<ConnectionStatusDto> GetRithmicStatusAsync(
        DateTime checkedAtUtc,
        System.Collections.Generic.IReadOnlyDictionary<string, LiveVenueSessionHealth>? liveSessionHealth = null,
        CancellationToken cancellationToken = default)
    {
        // Same null fallback as for CQG, here to a new RithmicApiConfiguration.
        var rithmic = _algosConfig.Rithmic ?? new RithmicApiConfiguration();
        if (WELVORO.Api.Security.CustomerReleaseMode.AreUnshippedBrokersExcluded())
        {
            return new ConnectionStatusDto
            {
                Id = "rithmic",
                Name = "Rithmic",
                Kind = "market-data",
                State = "disconnected",
                LastCheckUtc = checkedAtUtc,
                Message = "Direct-broker adapter not yet in this build. Contact support@broker-access.example or call +1-555-0100 to request access — most brokers connect directly. Runaways market data is available now."
            };
        }
        // The message for this case gives the key as Algos:Rithmic:enabled.
        if (!rithmic.Enabled)
        {
            return new ConnectionStatusDto
            {
                Id = "rithmic",
                Name = "Rithmic",
                Kind = "market-data",
                State = "disconnected",
                LastCheckUtc = checkedAtUtc,
                Message = "Direct venue adapter is off for Rithmic. Set Algos:Rithmic:enabled to allow direct-venue selection. Exchange rights travel with the user's Runaways license/account."
            };
        }
        // Reports the same status and message as the release-excluded case above.
        return await Task.FromResult(new ConnectionStatusDto
        {
            Id = "rithmic",
            Name = "Rithmic",
            Kind = "market-data",
            State = "disconnected",
            LastCheckUtc = checkedAtUtc,
            Message = "Direct-broker adapter not yet in this build. Contact support@broker-access.example or call +1-555-0100 to request access — most brokers connect directly. Runaways market data is available now."
        }).ConfigureAwait(false);
    }
}
