using WELVORO.Api.Models;

namespace WELVORO.Api.Endpoints;

public static partial class FactorRiskRunEndpoints
{
    /// <summary>A JSON error answer with its code.</summary>
    private static IResult Error(int statusCode, string errorCode, string message)
        => Results.Json(new ErrorResponse { Error = message, ErrorCode = errorCode }, statusCode: statusCode);
}

/// <summary>The fixed messages of the factor-risk run routes.</summary>
internal static class FactorRiskMessages
{
    public const string StorageUnavailable = "Factor-risk run storage is not readable by the runtime process.";
}
