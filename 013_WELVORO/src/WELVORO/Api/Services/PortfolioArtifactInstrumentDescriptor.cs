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
}
