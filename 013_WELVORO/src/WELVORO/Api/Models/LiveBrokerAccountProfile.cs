/*
 * Describes one broker account in the catalog: its identity and login, demo flag, permission scope
 * and a last-known balance snapshot with its status, message and time.
 */
namespace WELVORO.Api.Models;

/// <summary>
/// One broker account of the account catalog.
/// </summary>
public sealed class LiveBrokerAccountProfile
{
    /// <summary>
    /// Only this member has a non-null default; every other reference or nullable member is null
    /// when unset.
    /// </summary>
    public string ProviderId { get; init; } = string.Empty;
    public long? AccountId { get; init; }
    public string? DisplayName { get; init; }
    public bool IsDemo { get; init; }
    public string? Environment { get; init; }
    public string? AccountType { get; init; }
    public string? BrokerName { get; init; }
    public long? TraderLogin { get; init; }
    public string? BalanceStatus { get; init; }
    public string? AccountKey { get; init; }
    public string? Name { get; init; }
    public string? PermissionScope { get; init; }
    public string? Currency { get; init; }
    /// <summary>
    /// Balance and Equity are nullable, so a missing reading stays distinct from a zero balance.
    /// </summary>
    public decimal? Balance { get; init; }
    public decimal? Equity { get; init; }
    public string? BalanceMessage { get; init; }
    public DateTime? BalanceUpdatedAtUtc { get; init; }
    public long? LinkedCTraderIdAccountId { get; init; }
    public string? LinkedCTraderIdLabel { get; init; }
}
