/*
 * Translates MCP facade calls into the in-process services for worker telemetry, UI command
 * dispatch, listing live portfolios and sessions, and starting, stopping or closing sessions and
 * portfolios by action name. Session and portfolio control share one pattern: the action string is
 * normalised, mapped to a deferred call on the live runtime, and handed to ExecuteOperationAsync
 * with a success and a failure message. Listing methods pass the live runtime's results straight
 * through.
 */
using System.Text.Json;
using WELVORO.Api.Contracts;
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using WELVORO.AI.Contracts;
using WELVORO.Engine;
using WELVORO.Engine.Contracts;
using WELVORO.PluginSdk.Contracts;

namespace WELVORO.Api.Mcp;

/// <summary>
/// Exposes <see cref="IWelvoroMcpFacade"/> by translating MCP tool inputs/outputs
/// into calls on the domain services that already exist in-process.
/// </summary>
public sealed partial class InProcessWelvoroMcpFacade(
    IWelvoroLiveRuntimeService live,
    IRemoteWorkerRegistry workerRegistry,
    RemoteWorkerClientFactory workerClientFactory,
    IAiCredentialStore credentialStore,
    AiInferenceService aiInference,
    IUiControlCommandService uiControlCommands,
    UiControlCommandDispatcher uiControlDispatcher,
    CustomerReleaseModeOptions releaseMode) : IWelvoroMcpFacade
{
    /// <inheritdoc />
    public async Task<WorkerTelemetryResponse> GetWorkerTelemetryAsync(string workerProfileGuid)
    {
        // The release-mode check is awaited before any client is created, so if it throws, no
        // worker is contacted.
        await CustomerReleaseMode.EnsureProfessionalAllowedAsync(releaseMode).ConfigureAwait(false);
        // The client is disposed when the method exits, which is after the telemetry call below
        // has completed.
        using var client = workerClientFactory.CreateClient(workerProfileGuid, true);
        // A null client means the profile could not be resolved, and it is reported as a missing
        // key.
        if (client is null)
        {
            throw new KeyNotFoundException($"Worker profile {workerProfileGuid} not found.");
        }

        // A null telemetry result becomes an exception, so callers never receive null.
        return await client.GetWorkerTelemetryAsync().ConfigureAwait(false) ?? throw new InvalidOperationException($"Worker profile {workerProfileGuid} returned no telemetry.");
    }

    /// <inheritdoc />
    public async Task<UiCommandResult> InvokeUiCommandAsync(UiInvokeCommandRequest request)
    {
        // Disabled-control and argument errors are rewrapped as InvalidOperationException, keeping
        // the original message and inner exception. Any other exception propagates unchanged.
        try
        {
            return await uiControlDispatcher.InvokeAsync(request).ConfigureAwait(false);
        }
        catch (UiControlDisabledException ex)
        {
            throw new InvalidOperationException(ex.Message, ex);
        }
        catch (ArgumentException ex)
        {
            throw new InvalidOperationException(ex.Message, ex);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<LivePortfolioStatusResponse>> ListLivePortfoliosAsync()
        => await live.GetPortfoliosAsync().ConfigureAwait(false);

    /// <inheritdoc />
    public async Task<IReadOnlyList<LiveSessionStatusResponse>> ListLiveSessionsAsync()
        => await live.GetSessionsAsync().ConfigureAwait(false);

    /// <inheritdoc />
    public async Task<WelvoroOperationResponse> ControlSessionAsync(string sessionGuid, string action)
    {
        // Trimming and lowercasing with the invariant culture lets inputs such as " Start " or
        // "STOP" match the cases.
        switch (action.Trim().ToLowerInvariant())
        {
            case "start":
                // The live call is passed as a lambda, so it runs inside ExecuteOperationAsync
                // rather than before it.
                return await ExecuteOperationAsync(sessionGuid, () => live.StartAsync(sessionGuid), "Session started.", "Session could not be started.").ConfigureAwait(false);
            case "stop":
                return await ExecuteOperationAsync(sessionGuid, () => live.StopAsync(sessionGuid), "Session stopped.", "Session could not be stopped.").ConfigureAwait(false);
            case "close":
                return await ExecuteOperationAsync(sessionGuid, () => live.CloseAsync(sessionGuid), "Session closed.", "Session could not be closed.").ConfigureAwait(false);
            default:
                // An unrecognised action throws instead of returning a failed
                // WelvoroOperationResponse.
                throw new InvalidOperationException($"Unsupported session control action: {action}");
        }
    }

    /// <inheritdoc />
    public async Task<WelvoroOperationResponse> ControlPortfolioAsync(string portfolioGuid, string action)
    {
        // Mirrors session control. The same three actions and normalisation apply, and an
        // unrecognised action also throws instead of returning a failed response.
        switch (action.Trim().ToLowerInvariant())
        {
            case "start":
                return await ExecuteOperationAsync(portfolioGuid, () => live.StartPortfolioAsync(portfolioGuid), "Portfolio started.", "Portfolio could not be started.").ConfigureAwait(false);
            case "stop":
                return await ExecuteOperationAsync(portfolioGuid, () => live.StopPortfolioAsync(portfolioGuid), "Portfolio stopped.", "Portfolio could not be stopped.").ConfigureAwait(false);
            case "close":
                return await ExecuteOperationAsync(portfolioGuid, () => live.ClosePortfolioAsync(portfolioGuid), "Portfolio closed.", "Portfolio could not be closed.").ConfigureAwait(false);
            default:
                throw new InvalidOperationException($"Unsupported portfolio control action: {action}");
        }
    }
}
