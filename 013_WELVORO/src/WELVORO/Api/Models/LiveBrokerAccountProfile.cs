namespace WELVORO.Api.Models;

/// <summary>
/// One broker account of the account catalog.
/// </summary>
public sealed class LiveBrokerAccountProfile
{
    public string ProviderId { get; init; } = string.Empty;
    public long? AccountId { get; init; }
    public string? DisplayName { get; init; }
    public bool IsDemo { get; init; }
    public string? Environment { get; init; }
    public string? AccountType { get; init; }
    public string? BrokerName { get; init; }
    public long? TraderLogin { get; init; }
    public string? BalanceStatus { get; init; }
    public long? LinkedCTraderIdAccountId { get; init; }
    public string? LinkedCTraderIdLabel { get; init; }
}
