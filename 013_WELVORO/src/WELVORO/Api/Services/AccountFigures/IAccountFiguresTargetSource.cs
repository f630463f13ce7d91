using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services.AccountFigures;

/// <summary>
/// Hands the account figures service the broker accounts that live sessions hold open.
/// </summary>
public interface IAccountFiguresTargetSource
{
    IReadOnlyList<AccountFiguresTarget> GetAccountFiguresTargets();
}

/// <summary>
/// One broker account whose figures are tracked: its keys, its client and what the broker last
/// pushed for it.
/// </summary>
public sealed class AccountFiguresTarget
{
    public string AccountKey { get; init; } = string.Empty;
    public string? AuthorityKey { get; init; }
    public string? SharedKey { get; init; }
    public string? BrokerId { get; init; }
    public string? BrokerAccountId { get; init; }
    public bool IsDemo { get; init; }
    public bool IsInteractiveBrokersTws { get; init; }
    public string? Currency { get; init; }
    public ILiveBrokerClient? BrokerClient { get; init; }
    public bool IsConnected { get; init; }
    public long ConnectionGeneration { get; init; }
    public bool HasTransportGeneration { get; init; }
    public decimal? PushedBalance { get; init; }
    public long? PushedBalanceVersion { get; init; }
    public IReadOnlyList<AccountOpenPosition>? Positions { get; init; }
    public bool UsesSimulatedClock { get; init; }
}
