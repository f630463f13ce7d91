namespace WELVORO.Api.Models;

/// <summary>The account whose cTrader identity was reconnected, and when.</summary>
public sealed class CTraderReconnectResponse
{
    public long ConfiguredAccountId { get; init; }
    public string? CredentialProfileId { get; init; }
    public bool IsDemo { get; init; }
    public DateTime ReconnectedAtUtc { get; init; }
}
