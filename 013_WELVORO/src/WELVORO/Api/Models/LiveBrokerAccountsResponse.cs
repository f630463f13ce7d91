namespace WELVORO.Api.Models;

/// <summary>
/// The broker accounts of one provider, as the account catalog lists them.
/// </summary>
public sealed class LiveBrokerAccountsResponse
{
    public string ProviderId { get; init; } = string.Empty;
    public bool IsConfigured { get; init; }
    public string? Error { get; init; }
    public List<LiveBrokerAccountProfile> Accounts { get; init; } = [];
}
