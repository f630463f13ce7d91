namespace WELVORO.Api.Security;

/// <summary>
/// Raised when an operation needs the Professional entitlement and the tier gate denies it; the
/// message names the operation.
/// </summary>
public sealed class ProfessionalTierRequiredException(string operation)
    : Exception($"'{operation}' requires the Professional tier.");
