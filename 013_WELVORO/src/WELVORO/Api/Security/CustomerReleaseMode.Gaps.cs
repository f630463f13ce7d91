using WELVORO.Execution;

namespace WELVORO.Api.Security;

public static partial class CustomerReleaseMode
{
    /// <summary>
    /// A Professional entitlement needs licensing on, an activated and valid licence, and the
    /// Professional edition.
    /// </summary>
    public static bool IsProfessionalEntitled(NativeLicenseStatusResponse? status) =>
        status is { Enabled: true, Activated: true, Valid: true }
        && string.Equals(status.Edition, "Professional", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A run target that names a worker: anything but blank or the local framework, which runs in
    /// this process and so never waits on the Professional-tier lookup.
    /// </summary>
    public static bool IsRemoteWorkerTarget(string? runOn) =>
        !string.IsNullOrWhiteSpace(runOn)
        && !string.Equals(runOn.Trim(), WELVORO.Api.Services.LocalExecutionWorkerRouter.LocalFrameworkName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True in a customer release build (compiled with CUSTOMER_RELEASE), which leaves out the
    /// broker adapters not yet shipped (Rithmic and CQG); a development build keeps them, each
    /// behind its own Enabled setting.
    /// </summary>
    public static bool AreUnshippedBrokersExcluded() =>
#if CUSTOMER_RELEASE
        true;
#else
        false;
#endif

    /// <summary>
    /// True when a batch asks for remote workers: it distributes, names a remote worker in its
    /// pool, or pins a remote machine.
    /// </summary>
    public static bool RequiresRemoteWorkersForBatch(bool distributeAcrossWorkers, IEnumerable<string>? workerPool, string? machineId) =>
        distributeAcrossWorkers
        || workerPool?.Any(IsRemoteWorkerTarget) == true
        || IsRemoteWorkerTarget(machineId);

    /// <summary>The 403 answer of a Professional-tier operation, with the generic message.</summary>
    public static Microsoft.AspNetCore.Http.IResult ProfessionalTierRequiredResult() =>
        ProfessionalTierRequiredResult("This operation requires the Professional tier.");
}
