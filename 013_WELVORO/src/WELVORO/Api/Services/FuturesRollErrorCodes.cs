namespace WELVORO.Api.Services;

/// <summary>The error codes of roll-table answers.</summary>
public static class FuturesRollErrorCodes
{
    public const string InvalidRequest = "invalid_request";
    public const string NotFound = "not_found";
}
