using WELVORO.Api.Models;

namespace WELVORO.Api.Endpoints;

/// <summary>The fleet endpoints' error answers and the acting user that commands carry.</summary>
public static partial class LiveFleetEndpoints
{
    internal static Microsoft.AspNetCore.Http.IResult Error(int statusCode, string errorCode, string message)
        => Microsoft.AspNetCore.Http.Results.Json(new ErrorResponse { Error = message, ErrorCode = errorCode }, statusCode: statusCode);

    internal static Task<T> ReadBodyAsync<T>(Microsoft.AspNetCore.Http.HttpRequest request, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> jsonTypeInfo)
        where T : class
        => ReadBodyAsync(request.HttpContext, jsonTypeInfo);

    private static Microsoft.AspNetCore.Http.IResult SessionNotFound(string sessionId)
        => Error(404, "session_not_found", $"Unknown or ended live trading session: {sessionId}");

    /// <summary>The signed-in name of the request's user, or null for an anonymous request.</summary>
    private static string? ResolveUser(Microsoft.AspNetCore.Http.HttpContext context)
        => context.User.Identity is { IsAuthenticated: true, Name: { Length: > 0 } name } ? name : null;
}
