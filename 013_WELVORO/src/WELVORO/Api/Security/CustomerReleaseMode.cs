using WELVORO.Api.Models;
using WELVORO.Execution;

namespace WELVORO.Api.Security;

/// <summary>Release entitlement decisions shared by the Professional-gated API and MCP surfaces.</summary>
public static partial class CustomerReleaseMode
{
    public static async Task RequireProfessionalAsync(
        IProfessionalTierGate? gate,
        string operation,
        CancellationToken cancellationToken)
    {
        // Throws only when a gate is supplied and it denies the Professional entitlement. The
        // exception names the operation.
        if (gate is null || await gate.IsProfessionalAllowedAsync(cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        throw new ProfessionalTierRequiredException(operation);
    }

    /// <summary>The answer to a request that needs the Professional tier the gate denied: 403 with the message.</summary>
    public static IResult ProfessionalTierRequiredResult(string message) =>
        Results.Json(new ErrorResponse { Error = message }, statusCode: StatusCodes.Status403Forbidden);
}
