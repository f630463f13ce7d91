using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Engine;

/// <summary>
/// Backtest configuration derived from engine CLI args and parameters.
/// </summary>
public sealed class BacktestConfig
{
    /// <summary>
    /// Creates a configuration for the given algorithm dispatch mode.
    /// </summary>
    public BacktestConfig(AlgorithmDispatchMode algorithmDispatchMode)
    {
        // C# enums accept any value of the underlying integer type, so a cast such as
        // (AlgorithmDispatchMode)99 compiles and would otherwise reach dispatch scheduling.
        // Enum.IsDefined admits only declared members. For a flags-style value, combinations that
        // are not themselves declared members are rejected too.
        if (!Enum.IsDefined(algorithmDispatchMode))
        {
            // The check runs before any required property is set, because the constructor executes
            // ahead of the object initializer. A bad mode therefore fails fast, and no partially
            // configured instance escapes.
            throw new ArgumentOutOfRangeException(nameof(algorithmDispatchMode));
        }

        // This is assigned only after validation, so a constructed config never holds an
        // undeclared dispatch mode. The property has an init accessor, which the constructor may
        // set, and an object initializer may still assign it afterwards.
        AlgorithmDispatchMode = algorithmDispatchMode;
    }

    /// <summary>Start timestamp for the backtest clock.</summary>
    public required DateTime StartDate { get; init; }

    /// <summary>End timestamp for the backtest clock.</summary>
    public required DateTime EndDate { get; init; }

    // -----------------------------------------------------------------------
    //  Config assembly  (--configPath JSON)
    //
    //  The CLI launcher reads a single JSON document — the config-assembly
    //  output, with RunRequest keys at the top level — and maps it onto a
    //  BacktestConfig. No per-field flags: the file is the whole description
    //  of the run. The properties below are the targets of that mapping.
    // -----------------------------------------------------------------------

    /// <summary>Shared index membership snapshot applied across the whole backtest.</summary>
    public IndexUniverse? IndexUniverse { get; init; }

    /// <summary>
    /// Shared equity session calendar used whenever the algorithm declares an equity primary asset.
    /// </summary>
    public EquitySessionCalendar? EquitySessionCalendar { get; init; }

    /// <summary>
    /// Historical touch/depth configuration for the quote-snapshot provider. Historical bars and ticks
    /// remain the algorithm feed; these assumptions decide only whether a crossing quote can fill the order.
    /// </summary>
    public HistoricalQuoteExecutionConfig? HistoricalQuoteExecution { get; init; }

    /// <summary>
    /// The supplemental execution quote source consumed by the historical tick brokerage. The caller
    /// resolves it before constructing this configuration.
    /// </summary>
    public IHistoricalExecutionQuoteSource? ExecutionQuoteSource { get; init; }

    /// <summary>
    /// Instrument identifier emitted as the journal input's <c>primary_instrument_id</c>.
    /// </summary>
    public required string PrimaryInstrumentId { get; init; }

    /// <summary>
    /// Symbols, data file paths, bar intervals, and tick pacing delay (milliseconds).
    /// </summary>
    public List<SymbolConfig> Symbols { get; init; } = [];

    /// <summary>
    /// Engine-origin instrument materializer. The CLI adapter sets it before constructing
    /// <see cref="BacktestConfig" />, while the host leaves this unset.
    /// </summary>
    public IRunInstrumentResolver? InstrumentResolver { get; set; }

    /// <summary>
    /// Requires every algorithm to finish its historical warmup before entering the shared tick stream.
    /// </summary>
    public bool DeferLiveStartUntilWarmupComplete { get; init; }

    /// <summary>
    /// Every execution account the run's order flow is distributed across, each with its own quote
    /// currency and algorithms.
    /// </summary>
    public required List<ExecutionAccountConfig> ExecutionAccounts { get; init; }

    /// <summary>
    /// Instrument margin schedules available to the run.
    /// </summary>
    public List<Execution.MarginScheduleConfig> MarginSchedules { get; init; } = [];

    /// <summary>
    /// The one portfolio-level reporting currency (equity, buying power and P&amp;L are all reported here).
    /// </summary>
    public string PortfolioReportingCurrency { get; init; } = "USD";

    /// <summary>
    /// Valuation routes used to rebase every selected execution account into
    /// <see cref="PortfolioReportingCurrency"/>.
    /// </summary>
    public List<CurrencyConversionRouteConfig> CurrencyConversionRoutes { get; init; } = [];

    /// <summary>
    /// Live-host seed FX quotes carrying the host's quote timestamps. Offline runs leave this empty.
    /// </summary>
    public IReadOnlyList<WELVORO.Core.Models.Tick> LiveCurrencyConversionQuotes { get; init; } = [];

    /// <summary>
    /// Maximum allowed difference between a fill's execution time and the converted quote used for its
    /// admission value.
    /// </summary>
    public TimeSpan LiveCurrencyMaximumFillLag { get; init; } = TimeSpan.FromHours(24);

    /// <summary>
    /// When <c>true</c>, any positions still open at the end of the data feed are automatically liquidated.
    /// Defaults to <c>true</c> so backtests finish flat and P&amp;L is fully realized in statistics.
    /// </summary>
    public bool ClosePositionsOnEnd { get; init; } = true;

    /// <summary>
    /// Treatment of inventory remaining after the last replayed market bar.
    /// </summary>
    public TerminalPositionHandling TerminalPositionHandling { get; init; }

    /// <summary>
    /// Offset applied to the start of each trading session. Defaults to zero.
    /// </summary>
    public TimeSpan SessionStartOffset { get; init; } = TimeSpan.Zero;

    /// <summary>
    /// Number of calendar days to feed as an uncapped warmup phase before switching to the capped
    /// trading-hours tick stream. Set to 0 to skip warmup (default), or set to a value (e.g. 180)
    /// to prime price histories from tick data so indicators have enough data from bar 1.
    /// </summary>
    public int WarmupDays { get; init; }

    /// <summary>
    /// Time of day (UTC) at which the overnight swap cost is deducted from all open positions.
    /// Defaults to 21:00 UTC.
    /// </summary>
    public TimeSpan SwapTimeUtc { get; init; } = TimeSpan.FromHours(21);

    /// <summary>
    /// How algorithm dispatch is scheduled across the portfolio.
    /// </summary>
    public AlgorithmDispatchMode AlgorithmDispatchMode { get; init; }

    /// <summary>
    /// Rolling bar depth the indicator history is trimmed to. Defaults to 20 bars.
    /// </summary>
    public int IndicatorHistoryDepth { get; init; } = 20;

    /// <summary>
    /// When <c>true</c> (the default), each tick's elapsed time is capped at midnight UTC: a tick
    /// straddling midnight credits only the time since the prior tick up to midnight.
    /// <para>Set <c>false</c> to disable the cap entirely (raw elapsed time).</para>
    /// </summary>
    public bool CapTimerGapsAtMidnight { get; init; } = true;

    /// <summary>
    /// When <c>true</c>, the inner backtest brokerage defers order fulfillment to an external execution
    /// scheduler rather than filling on the tick path itself. False (the default) preserves the managed
    /// fill path.
    /// </summary>
    public bool BrokerManagedExecution { get; init; }

    /// <summary>
    /// When <c>true</c>, market orders submitted out of trading hours fill immediately against the last
    /// bar's close instead of being held until the open. Off by default.
    /// </summary>
    public bool FillMarketOrdersOnBarClose { get; init; }

    /// <summary>
    /// When <c>true</c> (the default), the result carries the equity-curve samples.
    /// When <c>false</c>, the equity curve is not stored.
    /// </summary>
    public bool StoreEquityCurvePoints { get; init; } = true;

    /// <summary>
    /// Granularity of the retained replay equity record.
    /// </summary>
    public Portfolio.EquityCurveRetentionMode EquityCurveRetention { get; init; }

    /// <summary>
    /// Optional observer notified with each synthesized market bar.
    /// </summary>
    public Action<WELVORO.Core.Models.Bar>? MarketBarCapture { get; set; }

    /// <summary>
    /// When set, the aggregate risk manager stops the backtest (when <see cref="BrokerManagedExecution"/> is <c>false</c>)
    /// once drawdown from the portfolio equity-curve peak meets or exceeds this many percent.
    /// </summary>
    public decimal? MaxDrawdownStopPct { get; init; }

    /// <summary>
    /// When set, liquidates the whole portfolio (when <see cref="BrokerManagedExecution"/> is <c>false</c>)
    /// once <c>(current_equity - first_tick_equity) / first_tick_equity</c> meets or exceeds this many percent.
    /// </summary>
    public decimal? MaxDrawdownFromStartPct { get; init; }

    /// <summary>Controls the per-tick price synthesis mode (simple vs. candlestick).</summary>
    public PriceFeedSettings PriceFeed { get; init; } = PriceFeedSettings.Candlestick;

    /// <summary>
    /// Optional predicate used by the engine clock to detect the transition of a tick from outside
    /// trading hours to inside trading hours. When <c>null</c>, open detection stays on the default path.
    /// </summary>
    public Func<WELVORO.Core.Models.Symbol, DateTime, bool>? TradingHoursOpenFunction { get; init; }

    /// <summary>
    /// Optional predicate answering whether trading hours should be enforced for the given symbol.
    /// </summary>
    public Func<WELVORO.Core.Models.Symbol, bool>? ShouldEnforceTradingHours { get; init; }

    /// <summary>
    /// How continuous futures contracts quote into aggregation.
    /// </summary>
    public ContinuousPriceMode ContinuousPriceMode { get; init; }

    /// <summary>
    /// Automatic successor roll for continuous futures, resolved at the engine boundary. Null is an
    /// explicit "no automatic roll" policy. Physically delivered families roll at first notice day − 1
    /// business day; financial-settlement families at last trading day − 1 business day.
    /// </summary>
    public FuturesAutoRoll? FuturesAutoRoll { get; init; }

    /// <summary>
    /// Marks an otherwise-explicit <see cref="FuturesAutoRoll"/> as a platform-filled default rather than
    /// a deliberate caller choice; it does not change how the contract rolls.
    /// </summary>
    public bool FuturesAutoRollPlatformDefault { get; init; }

    /// <summary>
    /// Execution clock per product family, overriding the per-family default.
    /// </summary>
    public IReadOnlyDictionary<FuturesProductFamily, TimeOnly> FuturesAutoRollExecutionTimes { get; init; } =
        new Dictionary<FuturesProductFamily, TimeOnly>();
}
