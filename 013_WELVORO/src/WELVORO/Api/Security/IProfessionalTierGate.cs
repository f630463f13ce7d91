namespace WELVORO.Api.Security;

/// <summary>Decides whether the Professional entitlement is granted, for the features that require it.</summary>
public interface IProfessionalTierGate
{
    Task<bool> IsProfessionalAllowedAsync(CancellationToken cancellationToken);
}
