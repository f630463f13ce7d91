/*
 * Represents a cTrader API error that carries the error code and a retry delay in seconds along
 * with the usual exception message.
 */
namespace WELVORO.CTrader.Api;

public class CTraderApiException : Exception
{
    private readonly string _errorCode;

    public CTraderApiException(string errorCode, string description, int retryAfterSeconds)
        : this(errorCode, description, retryAfterSeconds, innerException: null) { }

    /// <summary>
    /// The message appends " - description" only when the description is non-empty, so code X with
    /// an empty description gives "cTrader API Error: X".
    /// </summary>
    public CTraderApiException(string errorCode, string description, int retryAfterSeconds, Exception? innerException)
        : base($"cTrader API Error: {errorCode}" + (string.IsNullOrEmpty(description) ? "" : $" - {description}"), innerException)
    {
        _errorCode = errorCode; RetryAfterSeconds = retryAfterSeconds;
    }
    public string ErrorCode { get { return _errorCode; } }

    public int RetryAfterSeconds { get; }
    public const string AccountDisabledErrorCode = "RET_ACCOUNT_DISABLED";
}
