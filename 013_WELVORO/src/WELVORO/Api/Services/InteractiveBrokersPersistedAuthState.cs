namespace WELVORO.Api.Services;

/// <summary>A saved Interactive Brokers gateway session: the cookie and CSRF token of one account on one gateway.</summary>
public sealed record InteractiveBrokersPersistedAuthState
{
    public string BaseUrl { get; init; } = string.Empty;

    public string AccountCode { get; init; } = string.Empty;

    public bool IsDemo { get; init; }

    public string? SessionCookie { get; init; }

    public string? CsrfToken { get; init; }

    public DateTime SavedAtUtc { get; init; }
}
