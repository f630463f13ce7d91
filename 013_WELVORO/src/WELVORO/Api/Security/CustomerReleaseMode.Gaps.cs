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
}
