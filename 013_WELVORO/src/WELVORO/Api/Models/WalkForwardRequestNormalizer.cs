/*
 * Validates a walk-forward request and returns a normalized copy. ValidateWindowSettings checks
 * the inner validation config, the purge gap, the mode, the window count and the in-sample ratio,
 * and in rolling mode it also checks the window and step sizes. ValidateAndNormalize calls it
 * first, then checks the optimization enums and strategy configs. Last, it runs the backtest
 * normalizer on a derived backtest request so the walk-forward request reuses the normalized
 * fields. A failed check throws ArgumentException or ArgumentOutOfRangeException.
 */
using System;

namespace WELVORO.Api.Models;

public static partial class WalkForwardRequestNormalizer
{
    /// <summary>
    /// Stops at the first invalid setting; nothing is normalized until every window, enum and
    /// strategy-config check has passed.
    /// </summary>
    public static WalkForwardRequest ValidateAndNormalize(WalkForwardRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateWindowSettings(request);

        if (!Enum.IsDefined(request.OptimizationStrategy))
        {
            throw new ArgumentOutOfRangeException(nameof(request), request.OptimizationStrategy, "Unsupported optimization strategy.");
        }

        if (!Enum.IsDefined(request.TargetMetric))
        {
            throw new ArgumentOutOfRangeException(nameof(request), request.TargetMetric, "Unsupported optimization target.");
        }

        OptimizationRequestNormalizer.ValidateStrategyConfigs(
            request.OptimizationStrategy,
            request.GridSearchConfig,
            request.GeneticConfig,
            request);

        // Backtest-level fields are normalized by converting the request, letting the backtest
        // normalizer validate and rewrite them, and then reading the results back.
        var backtest = BacktestRequestNormalizer.ValidateAndNormalize(ToBacktestRequest(request, null, null, null));

        // The with-expression yields a new record, so the caller's request stays unchanged; only
        // the listed backtest fields are replaced.
        return request with
        {
            Algorithm = backtest.Algorithm,
            Folder = backtest.Folder,
            Instruments = backtest.Instruments,
            PrimaryInstrumentId = backtest.PrimaryInstrumentId,
            ExecutionAccounts = backtest.ExecutionAccounts,
            MarginSchedules = backtest.MarginSchedules,
            PortfolioReportingCurrency = backtest.PortfolioReportingCurrency,
            FillStyleDefaults = backtest.FillStyleDefaults,
            CurrencyConversionRoutes = backtest.CurrencyConversionRoutes,
            RunOn = backtest.RunOn,
            FuturesAutoRoll = backtest.FuturesAutoRoll,
            ContinuousRollHandling = backtest.ContinuousRollHandling,
            ContinuousPriceMode = backtest.ContinuousPriceMode
        };
    }

    public static void ValidateWindowSettings(WalkForwardRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The inner validation settings are checked before any window arithmetic, so an invalid
        // inner config is reported first.
        WalkForwardAudit.WalkForwardConfigValidator.Validate(request.InnerValidation);

        if (request.PurgeGapDays < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "Purge gap days cannot be negative.");
        }

        if (!Enum.IsDefined(request.Mode))
        {
            throw new ArgumentOutOfRangeException(nameof(request), request.Mode, "Only the rolling walk-forward strategy is supported.");
        }

        if (request.NumberOfWindows < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "Number of windows must be at least 1.");
        }

        var inSampleRatio = request.InSampleRatio;
        // Both bounds are exclusive, so 0 and 1 are rejected, and so are NaN and infinities.
        if (!double.IsFinite(inSampleRatio) || inSampleRatio <= 0 || inSampleRatio >= 1)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "The in-sample ratio must be a finite number greater than 0 and less than 1.");
        }

        // In the enum's default mode, the rolling-only sizes must be left unset, and no further
        // size checks run.
        if (request.Mode == default(WalkForwardMode))
        {
            if (request.WindowSizeDays.HasValue || request.StepSizeDays.HasValue)
            {
                throw new ArgumentException("Window size and step size apply only to rolling walk-forward.", nameof(request));
            }

            return;
        }

        // Any other defined mode besides Rolling also skips the window and step size checks.
        if (request.Mode != WalkForwardMode.Rolling)
        {
            return;
        }

        // A one-day window cannot hold both an in-sample and an out-of-sample day, so two days is
        // the minimum.
        if (request.WindowSizeDays is not int windowSizeDays || windowSizeDays <= 1)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "Rolling walk-forward requires each window to contain at least one in-sample and one out-of-sample bar.");
        }

        if (request.StepSizeDays is not int stepSizeDays || stepSizeDays <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "Rolling walk-forward requires a positive step size.");
        }

        // The in-sample share is rounded down. A window of 8 days at a ratio of 0.75 gives 6
        // in-sample days, while 2 days at 0.3 gives 0 and is rejected.
        var inSampleDays = checked((int)Math.Floor(windowSizeDays * request.InSampleRatio));
        if (inSampleDays < 1 || inSampleDays >= windowSizeDays)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "The in-sample ratio leaves no in-sample or no out-of-sample days in the window.");
        }

        var outOfSampleDays = windowSizeDays - inSampleDays;
        // Continuing the 8-day window at 0.75, the out-of-sample length is 2, so a step of 1 is
        // rejected and a step of 2 or more passes.
        if (stepSizeDays < outOfSampleDays)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                $"Step size must be at least the out-of-sample length of {outOfSampleDays} days.");
        }
    }
}
