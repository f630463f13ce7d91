using WELVORO.Api.Models;
using WELVORO.Api.Security;

namespace WELVORO.Api.Services;

/// <summary>
/// Stand-in for the installer that registers a worker build as a service on its host: a host that
/// other machines command is not rebuilt here. Behind the Professional check, registration and
/// removal answer that the host has no installer channel; install the service on the host itself.
/// </summary>
internal static class WorkerBladeInstallBridge
{
    public static async Task<WorkerOperationResult> RegisterAsync(
        IProfessionalTierGate gate, string workerName, string? executablePath, CancellationToken cancellationToken)
    {
        await CustomerReleaseMode.RequireProfessionalAsync(gate, "Worker service registration", cancellationToken).ConfigureAwait(false);
        return WorkerOperationResult.Failure($"Worker '{workerName}' has no installer channel; register {executablePath ?? "its build"} as a service on the host.");
    }

    public static async Task<WorkerOperationResult> UnregisterAsync(
        IProfessionalTierGate gate, string workerName, string? executablePath, CancellationToken cancellationToken)
    {
        await CustomerReleaseMode.RequireProfessionalAsync(gate, "Worker service removal", cancellationToken).ConfigureAwait(false);
        return WorkerOperationResult.Failure($"Worker '{workerName}' has no installer channel; remove {executablePath ?? "its build"}'s service on the host.");
    }
}
