using WELVORO.Api.Models;

namespace WELVORO.Api.Infrastructure.Security;

/// <summary>The error codes that the system settings routes answer with, as the API's ErrorCodes names them.</summary>
public static class WelvoroErrorCatalog
{
    public const string ValidationFailed = ErrorCodes.ValidationFailed;
}
