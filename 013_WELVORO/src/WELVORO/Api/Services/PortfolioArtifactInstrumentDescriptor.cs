using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>One instrument of a portfolio strategy's source backtest, as its artifact records it.</summary>
public sealed record PortfolioArtifactInstrumentDescriptor
{
    public string InstrumentId { get; init; } = string.Empty;
    public string? InstrumentSymbol { get; init; }
    public string? DataFeedId { get; init; }
    public string? DataFeedAccountId { get; init; }
    public string? DataFidelity { get; init; }
    public string? DataResolution { get; init; }
    public string? Role { get; init; }
    public string? HistoricalAdjustmentMode { get; init; }
    public string? SourceResolution { get; init; }

    /// <summary>The instrument as the source backtest requested it.</summary>
    public BacktestInstrumentRequest Instrument { get; init; } = null!;

    /// <summary>The execution account the source backtest traded the instrument on.</summary>
    public BacktestExecutionAccountRequest ExecutionAccount { get; init; } = null!;

    /// <summary>The hash of the instrument's replay inputs (the evaluator's ComputeInputHash).</summary>
    public string MarketDataIdentity { get; init; } = string.Empty;

    /// <summary>The instrument's id within its strategy's backtest.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string StrategyInstrumentId => InstrumentId;

    /// <summary>The id of the master instrument declaration the strategy's instrument was made from; none without one.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? MasterInstrumentId => Instrument?.Instrument?.Id;
}
