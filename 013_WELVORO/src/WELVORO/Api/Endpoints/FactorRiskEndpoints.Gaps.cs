using WELVORO.Api.Models;

namespace WELVORO.Api.Endpoints;

public static partial class FactorRiskEndpoints
{
    /// <summary>A JSON error answer with its code.</summary>
    private static IResult Error(int statusCode, string errorCode, string message)
        => Results.Json(new ErrorResponse { Error = message, ErrorCode = errorCode }, statusCode: statusCode);
}
