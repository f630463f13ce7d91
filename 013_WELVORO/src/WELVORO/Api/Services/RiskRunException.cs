namespace WELVORO.Api.Services;

/// <summary>A risk-run failure that carries the HTTP status and error code its answer takes.</summary>
public sealed class RiskRunException(int statusCode, string code, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;

    public string Code { get; } = code;
}
