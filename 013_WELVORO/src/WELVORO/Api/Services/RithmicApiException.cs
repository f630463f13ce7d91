namespace WELVORO.Api.Services;

/// <summary>A Rithmic route's failure, with the status and error code its response carries.</summary>
public sealed class RithmicApiException(int statusCode, string errorCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string ErrorCode { get; } = errorCode;
}
