namespace WELVORO.Api.Models;

/// <summary>
/// One instrument of a portfolio candidate as the API shows it: what its strategies share (market
/// data, account, feed, the finest resolution) and each strategy's own instrument.
/// </summary>
public sealed class PortfolioCandidateInstrumentDto
{
    public string InstrumentKey { get; init; } = string.Empty;
    public string MarketDataIdentity { get; init; } = string.Empty;
    public string? Symbol { get; init; }
    public string ExecutionAccountId { get; init; } = string.Empty;
    public string BrokerId { get; init; } = string.Empty;
    public string BrokerAccountId { get; init; } = string.Empty;
    public string AccountCurrency { get; init; } = string.Empty;
    public string? DataFeedId { get; init; }
    public string? DataFeedAccountId { get; init; }
    public string? HistoricalAdjustmentMode { get; init; }
    public string DataResolution { get; init; } = string.Empty;
    public List<string> StrategyIds { get; init; } = [];
    public List<PortfolioCandidateInstrumentMemberDto> Members { get; init; } = [];
}

/// <summary>A strategy's own instrument within a portfolio candidate's instrument.</summary>
public sealed class PortfolioCandidateInstrumentMemberDto
{
    public string StrategyId { get; init; } = string.Empty;
    public string StrategyInstrumentId { get; init; } = string.Empty;
    public string? MasterInstrumentId { get; init; }
    public string ExecutionAccountId { get; init; } = string.Empty;
    public string? DataFeedId { get; init; }
    public string? DataFeedAccountId { get; init; }
}
