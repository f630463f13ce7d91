/*
 * Immutable record describing where a persisted portfolio strategy came from: result path,
 * backtest and optimization ids, strategy type and id, starting equity, plus an optional run
 * manifest and artifact descriptor.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed record PortfolioPersistedSourceMetadata
{
    public string? SourceResultPath { get; init; }

    public string? SourceBacktestId { get; init; }

    public string? SourceOptimizationId { get; init; }

    public string? StrategyType { get; init; }

    public string? StrategyId { get; init; }

    public decimal StartingEquity { get; init; }

    /// <summary>
    /// Parameters share the property names, so each assignment needs this. to reach the property;
    /// the last two default to null, so callers may omit them.
    /// </summary>
    public PortfolioPersistedSourceMetadata(
        string? SourceResultPath,
        string? SourceBacktestId,
        string? SourceOptimizationId,
        string? StrategyType,
        string? StrategyId,
        decimal StartingEquity,
        BacktestRunManifest? RunManifest = null,
        PortfolioStrategyArtifactDescriptor? Descriptor = null)
    {
        this.SourceOptimizationId = SourceOptimizationId;
        this.SourceBacktestId = SourceBacktestId;
        this.SourceResultPath = SourceResultPath;
        this.StartingEquity = StartingEquity;
        this.StrategyId = StrategyId;
        this.StrategyType = StrategyType;
        this.RunManifest = RunManifest;
        this.Descriptor = Descriptor;
    }

    /// <summary>
    /// Init-only, so after construction it can change only in a with expression or an object
    /// initializer.
    /// </summary>
    public BacktestRunManifest? RunManifest { get; init; }

    public PortfolioStrategyArtifactDescriptor? Descriptor { get; init; }
}
