/*
 * Exception for Alpaca API failures that carries an optional HTTP status code, an error code and
 * an indeterminate flag, which only the internal constructors can set.
 */
using System.Net;

namespace WELVORO.Alpaca;

public sealed class AlpacaApiException : InvalidOperationException
{
    public AlpacaApiException(string message, HttpStatusCode? statusCode = null, string? code = null)
        : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    /// <summary>
    /// With an inner exception, StatusCode and Code stay null.
    /// </summary>
    public AlpacaApiException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// This chains to the status-code constructor, so Code stays null.
    /// </summary>
    internal AlpacaApiException(string message, HttpStatusCode? statusCode, bool isIndeterminate)
        : this(message, statusCode)
    {
        IsIndeterminate = isIndeterminate;
    }

    internal AlpacaApiException(string message, Exception innerException, bool isIndeterminate)
        : this(message, innerException)
    {
        IsIndeterminate = isIndeterminate;
    }

    public HttpStatusCode? StatusCode { get; }
    public string? Code { get; }

    public bool IsIndeterminate { get; }
}
