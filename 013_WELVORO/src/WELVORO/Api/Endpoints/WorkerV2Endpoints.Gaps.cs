using WELVORO.Api.Models;
using Microsoft.AspNetCore.Http;

namespace WELVORO.Api.Endpoints;

public static partial class WorkerV2Endpoints
{
    /// <summary>A JSON error answer with its code.</summary>
    private static IResult Error(int statusCode, string errorCode, string message)
        => Results.Json(new ErrorResponse { Error = message, ErrorCode = errorCode }, statusCode: statusCode);

    /// <summary>Worker names match without regard to case, as the worker factory finds them.</summary>
    private static bool Same(string? left, string? right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}
