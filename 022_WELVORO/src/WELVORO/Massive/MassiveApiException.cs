/*
 * Exception for failures when calling the Massive API. It keeps the HTTP status, the provider's
 * own status text, a request id and two flags that mark entitlement and rate-limit errors. Each
 * value is fixed in the constructor and read through a get-only property.
 */
using System.Net;

namespace WELVORO.Massive;
public sealed class MassiveApiException : Exception
{
    private readonly HttpStatusCode? _StatusCode;
    private readonly string? _ProviderStatus;
    private readonly string? _RequestId;
    private readonly bool _IsEntitlementError;
    private readonly bool _IsRateLimitError;

    public MassiveApiException(
        string message,
        HttpStatusCode? statusCode = null,
        string? providerStatus = null,
        string? requestId = null,
        bool isEntitlementError = false,
        bool isRateLimitError = false,
        Exception? innerException = null) : base(message, innerException)
    {
        this._StatusCode = statusCode;
        this._ProviderStatus = providerStatus;
        this._RequestId = requestId;
        this._IsEntitlementError = isEntitlementError;
        this._IsRateLimitError = isRateLimitError;
    }

    public HttpStatusCode? StatusCode => this._StatusCode;
    public string? ProviderStatus => this._ProviderStatus;
    public string? RequestId => this._RequestId;
    public bool IsEntitlementError => this._IsEntitlementError;
    public bool IsRateLimitError => this._IsRateLimitError;

    /// <summary>
    /// Unlike the other values, this one can be set only inside this assembly, and only in an
    /// object initializer when the exception is created.
    /// </summary>
    internal TimeSpan? RetryAfter { get; init; }
}
