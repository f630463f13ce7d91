using WELVORO.Core.Events;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;

namespace WELVORO.Engine;

/// <summary>
/// A run driven bar by bar from outside (the manual-forward replay): the configuration and the
/// algorithm are set up as a backtest sets them up, then each bar handed in goes through the same
/// bar step as a backtest's bars; bars that end by the start only prime the algorithm.
/// </summary>
public sealed partial class BacktestEngine
{
    private Dictionary<Symbol, DateTime>? _liveLastBarEnd;
    private Dictionary<Symbol, Timeframe>? _liveTimeframes;
    private ReplayStatistics? _liveStatistics;

    public void InitializeLiveRun(IAlgorithm algorithm, BacktestConfig config)
    {
        ArgumentNullException.ThrowIfNull(algorithm);
        PrepareRun(config, true);
        _algorithm = algorithm;
        _isRunning = true;
        _currentDate = config.StartDate;
        AdvanceTime(config.StartDate);
        algorithm.Initialize(this);
        algorithm.SkipIndicatorUpdateInOnBar = config.AlgorithmDispatchMode == AlgorithmDispatchMode.GroupedDataSlice;
        _messageBus.Publish(new StartEvent(config.StartDate));
        algorithm.OnStart();
        MarkRunStarted();
        _liveLastBarEnd = [];
        _liveTimeframes = config.Symbols.GroupBy(symbol => symbol.Symbol).ToDictionary(group => group.Key, group => group.First().DataResolution);
        _liveStatistics = new ReplayStatistics();
    }

    /// <summary>The end of the last live bar processed for symbol; null before the first one.</summary>
    public DateTime? GetLastProcessedLiveBarEnd(Symbol symbol)
        => _liveLastBarEnd is not null && _liveLastBarEnd.TryGetValue(symbol, out var end) ? end : null;

    /// <summary>One bar through the bar step; with immediateFill, orders the bar raised fill at its close.</summary>
    public void ProcessLiveBar(Bar bar, bool immediateFill = true)
    {
        ArgumentNullException.ThrowIfNull(bar);
        if (_liveLastBarEnd is null || _config is null)
            throw new InvalidOperationException("InitializeLiveRun must come before the first live bar.");
        _currentDate = bar.EndTime;
        AdvanceTime(bar.EndTime);
        ProcessBarBatch([bar], _config, _liveLastBarEnd, immediateFill, CancellationToken.None, true, true, _liveTimeframes!, _liveStatistics!, false, null, null, false);
    }

    /// <summary>A bar at or before the execution cursor: it primes the algorithm's state and fills no order.</summary>
    public void ProcessLiveRecoveryBar(Bar bar)
    {
        ArgumentNullException.ThrowIfNull(bar);
        if (_liveLastBarEnd is null || _config is null)
            throw new InvalidOperationException("InitializeLiveRun must come before the first live bar.");
        _currentDate = bar.EndTime;
        AdvanceTime(bar.EndTime);
        ProcessBarBatch([bar], _config, _liveLastBarEnd, false, CancellationToken.None, false, true, _liveTimeframes!, _liveStatistics!, true, null, null, false);
    }

    /// <summary>A market trade print, for an algorithm that consumes them; others ignore it.</summary>
    public void ProcessLiveMarketTrade(Symbol symbol, TradePrint trade)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(trade);
        if (_algorithm is IMarketTradeConsumer consumer)
            consumer.OnMarketTrade(symbol, trade);
    }

    /// <summary>A depth snapshot, for an algorithm that consumes depth; others ignore it.</summary>
    public void ProcessLiveMarketDepth(Symbol symbol, DepthSnapshot depth)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(depth);
        if (_algorithm is IMarketDepthConsumer consumer)
            consumer.OnMarketDepth(symbol, depth);
    }

    /// <summary>
    /// A new live quote for the symbol. This engine fills at bar prices and holds no live quote, so
    /// nothing is left to clear.
    /// </summary>
    public void InvalidateLiveQuote(Symbol symbol) => ArgumentNullException.ThrowIfNull(symbol);

    /// <summary>
    /// A live quote of a currency-conversion instrument. This engine runs no currency conversion
    /// (a run that needs it is refused at its start), so no pool can take the quote.
    /// </summary>
    public void ObserveLiveCurrencyQuote(Tick quote)
    {
        ArgumentNullException.ThrowIfNull(quote);
        throw new NotSupportedException("Live currency quotes need currency conversion, which this engine does not run.");
    }
}
