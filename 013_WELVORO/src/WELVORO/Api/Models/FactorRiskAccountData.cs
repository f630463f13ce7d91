/*
 * Immutable record for one account snapshot: its identity, broker, live flag, currency, optional
 * balances and where the data came from. It is built either with object initializers or through
 * the five-argument constructor. That constructor sets only identity, name, live flag, diagnostics
 * and broker, so every other property keeps its default.
 */
namespace WELVORO.Api.Models;

/// <summary>Account snapshot for factor-risk requests.</summary>
public sealed record FactorRiskAccountData
{
    /// <summary>
    /// The empty constructor keeps object-initializer construction available next to the positional
    /// one.
    /// </summary>
    public FactorRiskAccountData()
    {
    }

    /// <summary>An account offered by a broker catalog, with its display name and notes.</summary>
    public FactorRiskAccountData(string accountId, string name, bool isLive, IReadOnlyList<string> diagnostics, string broker)
    {
        AccountId = accountId;
        Name = name;
        IsLive = isLive;
        Diagnostics = diagnostics;
        Broker = broker;
    }

    public string Name { get; init; } = "";
    public IReadOnlyList<string> Diagnostics { get; init; } = [];
    public string AccountId { get; init; } = "";
    /// <summary>
    /// Currency falls back to USD when not set.
    /// </summary>
    public string Currency { get; init; } = "USD";
    public string Broker { get; init; } = "";
    public bool IsLive { get; init; }
    /// <summary>
    /// Balances are nullable, so null means no figure was supplied rather than zero.
    /// </summary>
    public decimal? Equity { get; init; }
    public string DataSource { get; init; } = "";
    public decimal? ExchangeRate { get; init; }
    public decimal? NetLiquidation { get; init; }
    public decimal? TotalCashValue { get; init; }
    public decimal? BuyingPower { get; init; }
    public string ToolName { get; init; } = "";
    public string DataMode { get; init; } = "";
    public int PositionCount { get; init; }
    /// <summary>
    /// The default is the UTC time the record was created, not the time of the underlying data.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
}
