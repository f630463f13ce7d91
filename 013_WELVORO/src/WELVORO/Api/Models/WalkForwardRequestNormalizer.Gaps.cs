/*
 * Turns a walk-forward request into the single backtest that one window runs. Every window reuses
 * the walk-forward's simulation settings and supplies only its own dates and parameters.
 */
namespace WELVORO.Api.Models;

public static partial class WalkForwardRequestNormalizer
{
    /// <summary>
    /// The single backtest a walk-forward window runs: the request's shared simulation fields, its
    /// fixed parameters overlaid with the given ones, over the request's dates unless a window
    /// start or end is given.
    /// </summary>
    public static BacktestRequest ToBacktestRequest(
        WalkForwardRequest request,
        Dictionary<string, object?>? parameters = null,
        DateTime? startDate = null,
        DateTime? endDate = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The fixed parameters are copied under a case-insensitive comparer, so a window parameter
        // named Period replaces a fixed period instead of sitting beside it. If the fixed set
        // holds two keys that differ only by case, the constructor throws ArgumentException.
        var merged = new Dictionary<string, object>(request.FixedParameters ?? [], StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in parameters ?? [])
        {
            // A null window value is skipped and leaves the fixed value in place. For example,
            // fixed period 20 with window Period null keeps 20, while window Period 14 gives 14.
            if (value is not null)
                merged[name] = value;
        }

        // The spreads copy each list, so adding to the backtest's instruments, accounts, schedules
        // or routes does not change the walk-forward request.
        return new BacktestRequest(
            [.. request.Instruments],
            startDate ?? request.StartDate,
            endDate ?? request.EndDate,
            string.Empty,
            Parameters: merged,
            ExecutionAccounts: [.. request.ExecutionAccounts],
            MarginSchedules: [.. request.MarginSchedules],
            TerminalPositionHandling: request.TerminalPositionHandling)
        {
            RunOn = request.RunOn,
            Algorithm = request.Algorithm,
            Folder = request.Folder,
            PrimaryInstrumentId = request.PrimaryInstrumentId,
            WarmupDays = request.WarmupDays,
            PortfolioReportingCurrency = request.PortfolioReportingCurrency,
            CurrencyConversionRoutes = [.. request.CurrencyConversionRoutes],
            FillStyleDefaults = request.FillStyleDefaults,
            MaxDrawdownStopPct = request.MaxDrawdownStopPct,
            MaxDrawdownFromStartPct = request.MaxDrawdownFromStartPct,
            FuturesAutoRoll = request.FuturesAutoRoll,
            ContinuousRollHandling = request.ContinuousRollHandling,
            ContinuousPriceMode = request.ContinuousPriceMode,
            AlgorithmDispatchMode = request.AlgorithmDispatchMode,
            IndicatorHistoryDepth = request.IndicatorHistoryDepth,
            SimulationSeed = request.SimulationSeed,
            SimulationStartTimeUtc = request.SimulationStartTimeUtc
        };
    }
}
