namespace WELVORO.Api.Models;

/// <summary>How a cTrader backtest is produced: the native command-line tool or its Docker image.</summary>
public enum CTraderBacktestTransport
{
    NativeCli,
    Docker,
    // A sidecar reached over HTTP that takes a run as JSON and answers its report.
    OciTcpJson
}

/// <summary>
/// A comparison of WELVORO backtests with cTrader's reports of the same runs: the instrument, feed,
/// account and execution settings both sides must share, the candidates, and where the cTrader
/// reports, algos and producer are found.
/// </summary>
public sealed record CTraderComparisonRequest
{
    public string? OptimizationId { get; init; }
    public List<CTraderComparisonCandidate>? Candidates { get; init; }
    public int TopN { get; init; } = 10;
    public int TimeoutSeconds { get; init; } = 3600;
    public bool ExecuteCTrader { get; init; }
    public bool GenerateMissingCTraderEquivalents { get; init; }
    public CTraderBacktestTransport CTraderTransport { get; init; }
    public string? CTraderCliExecutablePath { get; init; }
    public string? CTraderDockerImage { get; init; }
    public string? CTraderReportsRoot { get; init; }
    public string? CTraderAlgosRoot { get; init; }
    public string CTraderAccount { get; init; } = string.Empty;
    public string CTraderBroker { get; init; } = string.Empty;
    public string InstrumentId { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public string DataFeedId { get; init; } = string.Empty;
    public string DataFeedAccountId { get; init; } = string.Empty;
    public string DataMode { get; init; } = string.Empty;
    public string DataResolution { get; init; } = string.Empty;
    public string SourceResolution { get; init; } = string.Empty;
    public string Period { get; init; } = string.Empty;
    public DateTime StartDate { get; init; }
    public DateTime EndDate { get; init; }
    public decimal StartingCash { get; init; }
    public string AccountCurrency { get; init; } = string.Empty;
    public string PortfolioReportingCurrency { get; init; } = string.Empty;
    public string ProfitCurrency { get; init; } = string.Empty;
    public string CommissionModel { get; init; } = string.Empty;
    public decimal CommissionRate { get; init; }
    public decimal CommissionMinimum { get; init; }
    public string CommissionCurrency { get; init; } = string.Empty;
    public string SlippageModel { get; init; } = string.Empty;
    public decimal SlippageValue { get; init; }
    public string SpreadModel { get; init; } = string.Empty;
    public decimal SpreadValue { get; init; }
    public decimal ContractMultiplier { get; init; }
    public decimal Leverage { get; init; }
    public decimal MinimumPriceVariation { get; init; }
    public decimal PipSize { get; init; }
    public decimal UnitsPerLot { get; init; }
    public decimal QuantityStep { get; init; }
    public decimal MinimumQuantity { get; init; }
    public decimal MaximumQuantity { get; init; }
    public string QuantityUnit { get; init; } = string.Empty;
    public bool RoundPricesToTick { get; init; }
    public bool EnforceQuantityStep { get; init; }
    public bool EnforceMargin { get; init; }
    public string AccountingMode { get; init; } = string.Empty;
    public string TotalMarginCalculationMode { get; init; } = string.Empty;
    public decimal StopOutLevelPct { get; init; }
    public string MarginLiquidationPolicy { get; init; } = string.Empty;
    public string HistoricalAdjustmentMode { get; init; } = string.Empty;
    public bool EnableExtendedHours { get; init; }
    public bool EnableSwaps { get; init; }
    public string? SwapRatesPath { get; init; }
    public bool EnableTickCallbacks { get; init; }
}

/// <summary>One WELVORO backtest to compare, with the cTrader report, algo or bot project of the same run.</summary>
public sealed record CTraderComparisonCandidate
{
    public string BacktestId { get; init; } = string.Empty;
    public string? OptimizationId { get; init; }
    public string CTraderBotName { get; init; } = string.Empty;
    public Dictionary<string, object>? Parameters { get; init; }
    public Dictionary<string, object>? ParameterSet { get; init; }
    public string? CTraderReportPath { get; init; }
    public string? CTraderReportManifestPath { get; init; }
    public string? CTraderAlgoPath { get; init; }
    public string? CTraderBotProjectPath { get; init; }
}

/// <summary>A comparison job as stored in its folder and listed: progress, rows and the files written.</summary>
public sealed record CTraderComparisonStatusResponse
{
    public string Id { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public DateTime UpdatedAtUtc { get; init; }
    public int TotalCandidates { get; init; }
    public int CompletedCandidates { get; init; }
    public double ProgressPercent { get; init; }
    public string? Error { get; init; }
    public string? SummaryPath { get; init; }
    public string? MarkdownPath { get; init; }
    public List<CTraderComparisonResultRow> Results { get; init; } = [];
    public List<string> ArtifactPaths { get; init; } = [];
}

/// <summary>One candidate's comparison: both sides' profit, swaps and trades, and how they differ.</summary>
public sealed record CTraderComparisonResultRow
{
    public string BacktestId { get; init; } = string.Empty;
    public string? TaskId { get; init; }
    public string? SubmittedCaseId { get; init; }
    public string Status { get; init; } = string.Empty;
    public string Algorithm { get; init; } = string.Empty;
    public decimal WelvoroNetProfit { get; init; }
    public decimal CTraderNetProfit { get; init; }
    public decimal NetProfitDiff { get; init; }
    public decimal WelvoroSwaps { get; init; }
    public decimal CTraderSwaps { get; init; }
    public decimal SwapDiff { get; init; }
    public int WelvoroTrades { get; init; }
    public int CTraderTrades { get; init; }
    public bool? TradeSequenceMatches { get; init; }
    public string? FirstTradeMismatch { get; init; }
    public string? CTraderDataType { get; init; }
    public decimal CTraderSpread { get; init; }
    public string? DivergenceClassification { get; init; }
    public string? CTraderReportPath { get; init; }
    public string? Error { get; init; }
}

/// <summary>What produced a cTrader report: the transport, the executable or image, and the tool's hash and version.</summary>
public sealed record CTraderBacktestProducerIdentity
{
    public CTraderBacktestTransport Transport { get; init; }
    public string Reference { get; init; } = string.Empty;
    public string? CliSha256 { get; init; }
    public string? CliVersion { get; init; }
}

/// <summary>The manifest written beside a cTrader report: the producer that made it.</summary>
public sealed record CTraderComparisonReportManifest
{
    public CTraderBacktestProducerIdentity? Producer { get; init; }
}

/// <summary>One WELVORO trade and the cTrader trade at the same position, with the fields that differ.</summary>
public sealed record CTraderComparisonTradePair
{
    public int Index { get; init; }
    public string Status { get; init; } = string.Empty;
    public WELVORO.Api.Services.TradeRecord? WelvoroTrade { get; init; }
    public WELVORO.Api.Services.TradeRecord? CTraderTrade { get; init; }
    public decimal? WelvoroNetProfit { get; init; }
    public decimal? CTraderNetProfit { get; init; }
    public List<string> Differences { get; init; } = [];
}

/// <summary>A comparison's completed row, trade by trade.</summary>
public sealed record CTraderComparisonTradePairsResponse
{
    public string ComparisonId { get; init; } = string.Empty;
    public string BacktestId { get; init; } = string.Empty;
    public List<CTraderComparisonTradePair> Pairs { get; init; } = [];
}
