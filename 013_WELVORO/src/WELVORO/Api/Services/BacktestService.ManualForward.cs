using WELVORO.Api.Models;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine;
using Microsoft.Extensions.Logging;
using App.Conversion;

namespace WELVORO.Api.Services;

/// <summary>
/// A backtest request made ready for a manual-forward replay: the engine set up for live bars on the
/// same settings a backtest run gets, and the bars of its instruments over the replay window.
/// </summary>
public sealed partial class BacktestService
{
    /// <summary>The data folder the bars are read from.</summary>
    public string DataFolder => _config.DataFolder;

    internal sealed record ManualForwardPreparation(
        BacktestRequest Request,
        BacktestEngine Engine,
        BacktestConfig Config,
        List<Bar> Bars,
        SymbolConfig PrimaryInstrument);

    /// <summary>
    /// Behind the same licence check as a backtest start; the bars run from the warm-up before
    /// startUtc to endUtc, in time order.
    /// </summary>
    internal async Task<ManualForwardPreparation> PrepareManualForwardAsync(BacktestRequest request, DateTime startUtc, DateTime endUtc, CancellationToken token)
    {
        var licenseStatus = await _nativeWorkload.CheckStatusAsync("backtest", "start", false, token).ConfigureAwait(false);
        _nativeWorkload.EnsureFeatureEntitled(licenseStatus, "backtest", "start");
        var normalized = NormalizeRequest(request);
        var algorithm = CreateAlgorithm(normalized)
            ?? throw new InvalidOperationException("No algorithm was resolved for '" + normalized.Algorithm + "'.");
        var job = new BacktestJob("mf_" + Guid.NewGuid().ToString("N"), normalized);
        var state = CreateRunState(job, normalized, algorithm);
        var accounts = normalized.ExecutionAccounts!.Select(state.CreateExecutionAccount).ToList();
        var symbols = state.InstrumentList
            .Select(item => state.CreateSymbolConfig((item, state.CreateInstrumentSettings(item))))
            .ToList();
        var primaryId = normalized.PrimaryInstrumentId ?? normalized.Instruments[0].Id;
        var config = new BacktestConfig(AlgorithmDispatchMode.SequentialOnBar)
        {
            StartDate = startUtc,
            EndDate = endUtc,
            PrimaryInstrumentId = primaryId,
            ExecutionAccounts = accounts.Select(pair => pair.Config).ToList(),
            Symbols = symbols,
            PortfolioReportingCurrency = string.IsNullOrEmpty(normalized.PortfolioReportingCurrency) ? "USD" : normalized.PortfolioReportingCurrency,
            WarmupDays = normalized.WarmupDays,
            SwapTimeUtc = _swapTimeUtc,
            FillMarketOrdersOnBarClose = normalized.FillMarketOrdersOnBarClose,
            MaxDrawdownStopPct = normalized.MaxDrawdownStopPct,
            MaxDrawdownFromStartPct = normalized.MaxDrawdownFromStartPct,
            IndicatorHistoryDepth = AlgorithmMetadata.ResolveIndicatorHistoryDepth(algorithm, _logger)
        };
        var engine = new BacktestEngine(_connectedDataLoaderFactory(normalized), new EventBus(_loggerFactory.CreateLogger<EventBus>()), _loggerFactory.CreateLogger<BacktestEngine>());
        engine.InitializeLiveRun(algorithm, config);
        var loader = _connectedDataLoaderFactory(normalized);
        var bars = new List<Bar>();
        var from = startUtc.AddDays(-Math.Max(0, normalized.WarmupDays));
        foreach (var item in state.InstrumentList)
        {
            await foreach (var bar in loader.LoadSourceBarsAsync(item.EngineSymbol, item.SourceResolution, from, endUtc, token).ConfigureAwait(false))
                bars.Add(bar);
        }
        bars.Sort((left, right) => left.EndTime.CompareTo(right.EndTime));
        var primary = symbols.FirstOrDefault(symbol => symbol.InstrumentId == primaryId) ?? symbols[0];
        return new ManualForwardPreparation(normalized, engine, config, bars, primary);
    }

    /// <summary>A loader over the data folder's local bars.</summary>
    internal IDataLoader CreateDataLoader() =>
        new FileDataLoader(_serverId, _config, _loggerFactory.CreateLogger<FileDataLoader>());

    /// <summary>The indicators the request's algorithm declares, in declaration order.</summary>
    internal IReadOnlyList<AlgorithmIndicatorInfo> DeclaredIndicators(BacktestRequest request)
    {
        var algorithm = CreateAlgorithm(NormalizeRequest(request))
            ?? throw new InvalidOperationException("No algorithm was resolved for '" + request.Algorithm + "'.");
        return AlgorithmMetadata.BuildAlgorithmInfo(algorithm.GetType(), _logger)?.Indicators ?? [];
    }
}
