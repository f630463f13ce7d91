using WELVORO.Core.Security;

namespace WELVORO.Api.Security;

public static partial class CustomerReleaseMode
{
    /// <summary>
    /// The folder of the customer's own files: the one that holds the local API connection file
    /// (WELVORO_API_CONNECTION_FILE, else the profile's WELVORO folder).
    /// </summary>
    public static string GetCustomerDataRoot() =>
        Path.GetDirectoryName(LocalApiConnectionFile.DefaultCustomerPath()) ?? string.Empty;

    /// <summary>Throws <see cref="ProfessionalTierRequiredException"/> naming the operation when the gate denies Professional.</summary>
    public static Task EnsureProfessionalAllowedAsync(IProfessionalTierGate? gate, string operation, CancellationToken cancellationToken) =>
        RequireProfessionalAsync(gate, operation, cancellationToken);
}
