namespace WELVORO.Api.Models;

/// <summary>What a cTrader sign-in links: the target's kind and label, its credential account and environment.</summary>
public sealed class CTraderSignInStartRequest
{
    public string? Kind { get; init; }
    public string? Label { get; init; }
    public long? CredentialCacheAccountId { get; init; }
    public bool? IsDemo { get; init; }
}
