using WELVORO.Api.Models;

namespace WELVORO.Api.Endpoints;

public static partial class OptimizationResearchEndpoints
{
    private static IResult Error(int statusCode, string errorCode, string message)
        => Results.Json(new ErrorResponse { Error = message, ErrorCode = errorCode }, statusCode: statusCode);

    /// <summary>A run is terminal once it completed, succeeded, failed or was cancelled (names of either job status).</summary>
    private static bool IsTerminal(string? status) =>
        status is nameof(OptimizationJobStatus.Completed) or nameof(OptimizationJobStatus.Succeeded)
            or nameof(OptimizationJobStatus.Failed) or nameof(OptimizationJobStatus.Cancelled);
}
