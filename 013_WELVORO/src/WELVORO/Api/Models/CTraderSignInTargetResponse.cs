namespace WELVORO.Api.Models;

/// <summary>
/// The account or identity that a cTrader sign-in links.
/// </summary>
public sealed class CTraderSignInTargetResponse
{
    public string Kind { get; init; } = string.Empty;
    public string? Label { get; init; }
    public long? CredentialCacheAccountId { get; init; }
    public bool? IsDemo { get; init; }
}
