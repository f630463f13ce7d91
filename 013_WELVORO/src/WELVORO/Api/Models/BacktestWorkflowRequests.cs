/*
 * Records that bind a backtest request body and describe its market data files. BacktestRequest
 * holds the run settings, and its Instruments and EventsCsvPath throw ArgumentNullException when
 * null. BacktestIndexUniverseRequest carries an index universe, either inline or named as an
 * installed snapshot. The two file records describe a data file by path, ContentSha256 string,
 * schema version and kind.
 */
using System.Text.Json.Serialization;
using WELVORO.Engine;

namespace WELVORO.Api.Models;

/// <summary>
/// TradeArchive is optional and defaults to null, so a source file can be described without a
/// CompactTradeArchive manifest.
/// </summary>
public sealed record BacktestMarketDataSourceFile(
    string Path,
    string ContentSha256,
    string SchemaVersion,
    string Kind,
    WELVORO.Data.Loading.CompactTradeArchive.Manifest? TradeArchive = null);

/// <summary>
/// Differs from the source-file record only in replacing the trade-archive manifest with
/// IncludeInTradableUniverse, which marks whether the dependency's instruments may be traded.
/// </summary>
public sealed record BacktestMarketDataDependencyFile(
    string Path,
    string ContentSha256,
    string SchemaVersion,
    string Kind,
    bool IncludeInTradableUniverse);

/// <summary>
/// With Disallow, System.Text.Json throws JsonException on any JSON property that matches no
/// member, so a misspelled or unknown field fails binding instead of being dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record BacktestRequest(
    List<BacktestInstrumentRequest> Instruments,
    DateTime StartDate,
    DateTime EndDate,
    string EventsCsvPath,
    Dictionary<string, object>? Parameters = null,
    Dictionary<string, string>? InstrumentTokens = null,
    Dictionary<string, string>? Metadata = null,
    string? Transport = null,
    string? ServerToken = null,
    string? PipeName = null,
    int MaxQueuedEvents = 2048,
    int IdleTimeoutSeconds = 30,
    bool IsMinuteBarReplay = false,
    decimal? Balance = null,
    decimal? Equity = null,
    int? Leverage = null,
    DateTime? ReplayFrom = null,
    string? SimulationTime = null,
    string schemaVersion = null,
    List<BacktestExecutionAccountRequest>? ExecutionAccounts = null,
    string? CashCurrency = null,
    List<BacktestMarginScheduleRequest>? MarginSchedules = null,
    string? ExecutionAccountId = null,
    List<BacktestCurrencyConversionRouteRequest>? BinanceLiveMarkConversionRoutes = null,
    string EventsTime = null,
    BacktestIndexUniverseRequest IndexUniverse = null,
    BacktestHistoricalQuoteExecutionRequest HistoricalQuoteExecution = null,
    BacktestTerminalPositionHandlingRequest TerminalPositionHandling = null)
{
    /// <summary>The plug-in payload hash each required plug-in must have on the worker that runs this request.</summary>
    public Dictionary<string, string>? RequiredPluginRuntimePayloadHashes { get; init; }

    /// <summary>
    /// The constructor checks the list for null; with-expressions replace it (the declared and
    /// index-universe instruments). An empty list still passes.
    /// </summary>
    public List<BacktestInstrumentRequest> Instruments { get; init; } =
        Instruments ?? throw new ArgumentNullException(nameof(Instruments));

    /// <summary>
    /// Nothing here checks that StartDate is before EndDate.
    /// </summary>
    public DateTime StartDate { get; } = StartDate;

    /// <summary>
    /// Get-only properties like this cannot be set in a with-expression, so a copy keeps the
    /// constructed value; only the init members here can be replaced that way.
    /// </summary>
    public DateTime EndDate { get; } = EndDate;

    /// <summary>
    /// An empty string passes this check; only null throws, which also happens during JSON binding
    /// through the constructor.
    /// </summary>
    public string EventsCsvPath { get; } = EventsCsvPath ?? throw new ArgumentNullException(nameof(EventsCsvPath));

    public Dictionary<string, object>? Parameters { get; } = Parameters;

    public Dictionary<string, string>? InstrumentTokens { get; } = InstrumentTokens;

    public Dictionary<string, string>? Metadata { get; } = Metadata;

    public string? Transport { get; } = Transport;

    public string? ServerToken { get; } = ServerToken;

    public string? PipeName { get; } = PipeName;

    /// <summary>
    /// When omitted, MaxQueuedEvents is 2048 and IdleTimeoutSeconds is 30; no range check is made,
    /// so zero or negative values are kept as given.
    /// </summary>
    public int MaxQueuedEvents { get; } = MaxQueuedEvents;

    public int IdleTimeoutSeconds { get; } = IdleTimeoutSeconds;

    public bool IsMinuteBarReplay { get; } = IsMinuteBarReplay;

    /// <summary>
    /// These account figures stay null when not supplied; nothing here relates Equity to Balance or
    /// bounds Leverage.
    /// </summary>
    public decimal? Balance { get; } = Balance;
    public decimal? Equity { get; } = Equity;
    public int? Leverage { get; } = Leverage;

    public DateTime? ReplayFrom { get; } = ReplayFrom;

    public string? SimulationTime { get; } = SimulationTime;

    public string schemaVersion { get; } = schemaVersion;

    public List<BacktestExecutionAccountRequest>? ExecutionAccounts { get; } = ExecutionAccounts;
    public string? CashCurrency { get; } = CashCurrency;
    public List<BacktestMarginScheduleRequest>? MarginSchedules { get; } = MarginSchedules;
    public string? ExecutionAccountId { get; } = ExecutionAccountId;
    public string EventsTime { get; } = EventsTime;
    /// <summary>
    /// Init accessors let a with-expression swap the universe or quote-execution settings on a copy
    /// while the get-only members stay fixed.
    /// </summary>
    public BacktestIndexUniverseRequest? IndexUniverse { get; init; } = IndexUniverse;
    public BacktestHistoricalQuoteExecutionRequest? HistoricalQuoteExecution { get; init; } =
        HistoricalQuoteExecution;
    public BacktestTerminalPositionHandlingRequest? TerminalPositionHandling { get; } =
        TerminalPositionHandling;
    /// <summary>
    /// The only property with a public setter, so it can change after construction, even on a
    /// shared instance.
    /// </summary>
    public string? RunOn { get; set; }
    /// <summary>
    /// Defaults to an empty string when omitted, as does PortfolioReportingCurrency, while
    /// CurrencyConversionRoutes starts as an empty list.
    /// </summary>
    public string Algorithm { get; init; } = string.Empty;
    public string? Folder { get; init; }
    public string? PrimaryInstrumentId { get; init; }
    /// <summary>
    /// Defaults to 0 when omitted; nothing here rejects negative values.
    /// </summary>
    public int WarmupDays { get; init; }
    public string PortfolioReportingCurrency { get; init; } = string.Empty;
    public List<BacktestCurrencyConversionRouteRequest> CurrencyConversionRoutes { get; init; } = [];
    public Dictionary<string, string>? FillStyleDefaults { get; init; }
    public bool FillMarketOrdersOnBarClose { get; init; }
    public decimal? MaxDrawdownStopPct { get; init; }
    public decimal? MaxDrawdownFromStartPct { get; init; }
    public string? FuturesAutoRoll { get; init; }
    public string? ContinuousRollHandling { get; init; }
    public string? ContinuousPriceMode { get; init; }
    public string? AlgorithmDispatchMode { get; init; }
    public int? IndicatorHistoryDepth { get; init; }
    public int? SimulationSeed { get; init; }
    public DateTime? SimulationStartTimeUtc { get; init; }
};

/// <summary>
/// Bundles the artifact and manifest paths and the ContentSha256 string with the dataset, session
/// calendar and universe parameters; no value is validated here.
/// </summary>
public sealed record BacktestIndexUniverseRequest(
    string ArtifactPath,
    string ManifestPath,
    string ContentSha256,
    IndexUniverseDataset Dataset,
    EquitySessionCalendarDataset SessionCalendar,
    Dictionary<string, string> UniverseParameters)
{
    /// <summary>The installed snapshot a request names when it carries no dataset inline.</summary>
    public string IndexId { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty string, like IndexId, so a request naming no installed snapshot leaves
    /// both empty.
    /// </summary>
    public string DatasetVersion { get; init; } = string.Empty;
    /// <summary>Members left out of the run, by symbol, with the underlying each stands for.</summary>
    public IReadOnlyDictionary<string, string>? SkippedInstruments { get; init; }
}
