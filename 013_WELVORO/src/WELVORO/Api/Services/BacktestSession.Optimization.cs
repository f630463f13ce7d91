using System.Collections.Concurrent;
using Backtesting;
using Microsoft.Extensions.Logging;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Massive;

namespace Analytics.Series;

/// <summary>
/// The run plan an optimization's candidates share: the request as one validated backtest request
/// over the data folder, the data it reads, and the engine settings of each candidate's run.
/// </summary>
internal sealed partial class BacktestSession
{
    public BacktestRequest BacktestRequest { get; private init; } = null!;
    public string DataFolder { get; private init; } = string.Empty;
    public IReadOnlyList<BacktestDataSet> MarketDataBindings { get; private init; } = [];
    public ConcurrentDictionary<string, MassiveCorporateActionsStore.PinnedSnapshot> MassiveSnapshots { get; private init; } = null!;
    public ConcurrentDictionary<string, PinnedArchive> MassiveTradeSelections { get; private init; } = null!;

    /// <summary>
    /// Validates the request's shared backtest fields once (instruments, accounts, primary
    /// instrument, dates); an invalid request throws here, before any candidate runs.
    /// </summary>
    public static BacktestSession Create(
        OptimizationRequest request,
        string dataFolder,
        ConcurrentDictionary<string, MassiveCorporateActionsStore.PinnedSnapshot>? massiveSnapshots = null,
        IReadOnlyList<BacktestDataSet>? capturedBindings = null,
        ConcurrentDictionary<string, PinnedArchive>? massiveTradeSelections = null) => new()
    {
        BacktestRequest = BacktestRequestNormalizer.ValidateAndNormalize(OptimizationRequestNormalizer.ToBacktestRequest(request)),
        DataFolder = dataFolder,
        MarketDataBindings = capturedBindings ?? [],
        MassiveSnapshots = massiveSnapshots ?? new(StringComparer.Ordinal),
        MassiveTradeSelections = massiveTradeSelections ?? new(StringComparer.Ordinal)
    };

    /// <summary>The engine symbols and resolutions the candidates read: each instrument of the request at its data resolution.</summary>
    public static IReadOnlyList<(Symbol Symbol, Timeframe Timeframe)> ResolveDataRequirements(
        OptimizationRequest request,
        Func<string, Dictionary<string, object>, AlgorithmBase> algorithmFactory,
        ILogger logger)
    {
        var backtest = BacktestRequestNormalizer.ValidateAndNormalize(OptimizationRequestNormalizer.ToBacktestRequest(request));
        var accounts = backtest.ExecutionAccounts!.ToDictionary(account => account.Id, StringComparer.Ordinal);
        var requirements = backtest.Instruments
            .Select(instrument => (BacktestRequestNormalizer.CreateEngineSymbol(instrument, accounts), Timeframe.Parse(instrument.DataResolution ?? "1d")))
            .ToList();
        logger.LogDebug("Optimization of {Algorithm} reads {Count} series", request.Algorithm, requirements.Count);
        return requirements;
    }

    /// <summary>
    /// The loader every candidate reads through: the data folder's files, with the requirements'
    /// series read once over the whole period (warm-up included) when preloading is asked for.
    /// </summary>
    public async Task<IDataLoader> PrepareDataLoaderAsync(
        OptimizationRequest request,
        string dataRoot,
        WelvoroConfiguration configuration,
        ILoggerFactory loggerFactory,
        ILogger logger,
        CancellationToken cancellationToken,
        bool preload,
        IReadOnlyList<(Symbol Symbol, Timeframe Timeframe)> requirements)
    {
        IDataLoader files = configuration is null
            ? new FileDataLoader(dataRoot, loggerFactory.CreateLogger<FileDataLoader>())
            : new FileDataLoader(dataRoot, configuration, loggerFactory.CreateLogger<FileDataLoader>());
        if (!preload)
            return files;

        var cache = new CachedDataLoader(files, loggerFactory.CreateLogger<CachedDataLoader>());
        var from = request.StartDate.AddDays(-Math.Max(0, request.WarmupDays));
        foreach (var group in requirements.GroupBy(requirement => requirement.Timeframe))
            await cache.PreloadAsync(group.Select(requirement => requirement.Symbol).ToList(), from, request.EndDate, group.Key, cancellationToken).ConfigureAwait(false);
        logger.LogDebug("Preloaded {Count} series for the optimization", requirements.Count);
        return cache;
    }

    /// <summary>The engine settings of one candidate's run: the session's request, for the algorithm built with the candidate's parameters.</summary>
    public WELVORO.Engine.BacktestConfig BuildEngineConfig(AlgorithmBase algorithm, TimeSpan swapTimeUtc, ILoggerFactory loggerFactory) =>
        BacktestService.BuildEngineConfig(DataFolder, BacktestRequest, algorithm, swapTimeUtc, loggerFactory);
}
