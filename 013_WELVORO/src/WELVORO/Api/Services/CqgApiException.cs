namespace WELVORO.Api.Services;

/// <summary>A CQG route's failure, with the status and error code its response carries.</summary>
public sealed class CqgApiException(int statusCode, string errorCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string ErrorCode { get; } = errorCode;
}
