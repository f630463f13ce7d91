namespace WELVORO.Api.Models;

/// <summary>The Interactive Brokers gateway session of one account, as the auth status route reports it.</summary>
public sealed class InteractiveBrokersAuthStatusResponse
{
    public bool IsConfigured { get; init; }

    public bool IsAuthenticated { get; init; }

    public bool IsConnected { get; init; }

    public bool IsCompeting { get; init; }

    /// <summary>Authenticated and connected with no competing session: orders can be routed.</summary>
    public bool IsEstablished { get; init; }

    /// <summary>The session cookie came from a saved session rather than the request or the settings.</summary>
    public bool IsRestored { get; init; }

    public string BaseUrl { get; init; } = string.Empty;

    public string? LoginUrl { get; init; }

    public string AccountCode { get; init; } = string.Empty;

    public bool IsDemo { get; init; }

    public string? Message { get; init; }
}

/// <summary>Answer of a route that clears saved state.</summary>
public sealed class ClearedResponse
{
    public bool Cleared { get; init; }
}
