namespace WELVORO.Api.Services;

/// <summary>A refused trading-account setting; the fleet endpoints answer with its status and code.</summary>
public sealed class TradingSettingsValidationException(int statusCode, string errorCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string ErrorCode { get; } = errorCode;
}
