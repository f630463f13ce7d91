using WELVORO.Execution;

namespace WELVORO.Api.Security;

/// <summary>
/// Release entitlement gate that checks the native license status for a Professional entitlement.
/// </summary>
public sealed partial class NativeProfessionalTierGate : IProfessionalTierGate
{
    public async Task<bool> IsProfessionalAllowedAsync(CancellationToken cancellationToken)
    {
        // Status is fetched on every call, so a licence change applies at the next check.
        var status = await _license.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        return CustomerReleaseMode.IsProfessionalEntitled(status);
    }
}
