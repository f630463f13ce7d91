using WELVORO.Api.Models;

namespace WELVORO.Api.Endpoints;

public static partial class RithmicEndpoints
{
    /// <summary>An error response with its own status and error code.</summary>
    internal static IResult Error(int statusCode, string errorCode, string message) =>
        Results.Json(new ErrorResponse { Error = message, ErrorCode = errorCode }, statusCode: statusCode);
}
