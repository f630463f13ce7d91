namespace WELVORO.Api.Models;

/// <summary>A CQG route's error: ok false, its error code and message.</summary>
public sealed class CqgApiErrorResponse
{
    public bool Ok { get; init; }
    public string Error { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}
