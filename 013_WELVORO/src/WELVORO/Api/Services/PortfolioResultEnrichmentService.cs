using WELVORO.Api.Models;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// Record equality compares Instruments by list reference, not by its items.
/// </summary>
public sealed record PortfolioStrategyArtifactDescriptor(
    string StrategyId,
    string StrategyType,
    string SourceOptimizationId,
    string SourceBacktestId,
    string SourceResultPath,
    string PortfolioReportingCurrency,
    string? PrimaryInstrumentId,
    IReadOnlyList<PortfolioArtifactInstrumentDescriptor> Instruments)
{
    /// <summary>For the evaluator, which names each member.</summary>
    public PortfolioStrategyArtifactDescriptor() : this(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, null, []) { }

    /// <summary>The strategy file the descriptor stands for, named by the strategy's id.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public PortfolioStrategyFile StrategyFile => new(StrategyId);
}

/// <summary>A portfolio strategy's file, by its id.</summary>
public sealed record PortfolioStrategyFile(string Id);

/// <summary>
/// Trades and Orders compare by reference, so snapshots holding separate but equal lists are
/// unequal.
/// </summary>
public sealed record PortfolioSourceArtifactSnapshot(
    string StrategyId,
    string StrategyType,
    string SourceOptimizationId,
    string SourceBacktestId,
    string SourceResultPath,
    decimal StartingEquity,
    BacktestRunManifest RunManifest,
    PortfolioStrategyArtifactDescriptor Descriptor,
    List<TradeDto> Trades,
    List<BacktestOrderDto> Orders);
