/*
 * Gives the tier gate the native license service and keeps it in a read-only field.
 */
using WELVORO.Licensing.Client;

namespace WELVORO.Api.Security;

public sealed partial class NativeProfessionalTierGate
{
    private readonly NativeLicenseService _license;

    public NativeProfessionalTierGate(NativeLicenseService license) => _license = license;
}
