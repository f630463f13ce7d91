namespace WELVORO.Api.Services;

/// <summary>A roll-table request that fails, with the HTTP status and error code of its answer.</summary>
public sealed class FuturesRollTableException(int statusCode, string code, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;

    public string Code { get; } = code;
}
