namespace WELVORO.Api.Services;

/// <summary>
/// A refusal of the candidate insights with the HTTP status and error code that the portfolio
/// v2 endpoints answer with.
/// </summary>
public sealed class PortfolioInsightsException : Exception
{
    public PortfolioInsightsException(int statusCode, string errorCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }

    public int StatusCode { get; }

    public string ErrorCode { get; }
}
