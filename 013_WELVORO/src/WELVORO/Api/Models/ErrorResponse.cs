namespace WELVORO.Api.Models;

/// <summary>Body of an API error answer; <see cref="ErrorCode"/> is one of <see cref="ErrorCodes"/>.</summary>
public sealed class ErrorResponse
{
    public ErrorResponse()
    {
    }

    public ErrorResponse(string error) => Error = error;

    public string? Error { get; set; }

    public string? ErrorCode { get; set; }

    public string? Detail { get; set; }
}
