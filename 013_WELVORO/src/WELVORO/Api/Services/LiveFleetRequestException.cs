namespace WELVORO.Api.Services;

/// <summary>
/// A live fleet request refused with an HTTP status and an error code; LiveFleetEndpoints turns it
/// into the error response.
/// </summary>
public sealed class LiveFleetRequestException(int statusCode, string errorCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string ErrorCode { get; } = errorCode;
}
