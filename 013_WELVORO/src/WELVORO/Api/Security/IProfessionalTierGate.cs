namespace WELVORO.Api.Security;

/// <summary>Decides whether the Professional entitlement is granted, for the features that require it.</summary>
public interface IProfessionalTierGate
{
    Task<bool> IsProfessionalAllowedAsync(CancellationToken cancellationToken);

    /// <summary>Throws <see cref="ProfessionalTierRequiredException"/> naming the requirement when Professional is denied.</summary>
    Task EnsureProfessionalAccessAsync(string requirement, CancellationToken cancellationToken) =>
        CustomerReleaseMode.RequireProfessionalAsync(this, requirement, cancellationToken);
}
