namespace WELVORO.Api.Models;

/// <summary>A cTrader identity reconnect: the redirect URL of the browser sign-in and the account it is for.</summary>
public sealed class CTraderReconnectRequest
{
    public string? RedirectUrl { get; init; }
    public long ConfiguredAccountId { get; init; }
    public string? CredentialProfileId { get; init; }
}
