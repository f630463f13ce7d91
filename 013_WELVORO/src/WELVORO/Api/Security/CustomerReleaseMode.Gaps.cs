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
}
