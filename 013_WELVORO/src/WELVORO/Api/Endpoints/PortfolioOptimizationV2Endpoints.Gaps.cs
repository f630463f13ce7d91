using WELVORO.Api.Models;
using Microsoft.AspNetCore.Http;

namespace WELVORO.Api.Endpoints;

public static partial class PortfolioOptimizationV2Endpoints
{
    /// <summary>A JSON error answer with its code.</summary>
    private static IResult Error(int statusCode, string errorCode, string message)
        => Results.Json(new ErrorResponse { Error = message, ErrorCode = errorCode }, statusCode: statusCode);
}
