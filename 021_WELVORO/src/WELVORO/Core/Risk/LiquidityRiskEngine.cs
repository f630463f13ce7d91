/*
 * Calculate checks settings and inputs, then sends each position down one branch: zero size,
 * dealer-quoted spread pricing, exclusion, missing pool, or pooled modeling. Pooled positions are
 * grouped by liquidity pool id. Each pool gets one set of days, impact, cost and exit-risk
 * figures, which every member inherits. All branches write into one dictionary keyed by position
 * id, which is read back in input order to build portfolio totals, coverage fractions and horizon
 * liquidatable amounts. Funding separately turns account equity and used margin into stop-out
 * distances. Every rejected input throws LiquidityRiskException with a machine-readable code.
 */
namespace WELVORO.Core.Risk;

/// <summary>
/// Deterministic, instrument-agnostic liquidity model. It translates daily volume,
/// quoted spread, daily volatility, exposure and horizons to estimated liquidation
/// time, liquidity-adjusted loss and model capacity for funding.
/// </summary>
public sealed class LiquidityRiskEngine
{
    /// <summary>Maximum supported positions per calculation; above this is invalid input.</summary>
    public const int MaxPositions = 512;

    /// <summary>0.99 one-sided normal quantile for worst close-out loss.</summary>
    private const double LossQuantile99 = 2.3263478740408408;

    /// <summary>Evaluate one liquidity model snapshot.</summary>
    public LiquidityRiskResult Calculate(
        LiquidityRiskInput input,
        CancellationToken cancellationToken = default)
    {
        // A null input throws ArgumentNullException rather than LiquidityRiskException. Settings
        // are checked first so every later read of them can rely on validated ranges.
        ArgumentNullException.ThrowIfNull(input);
        ValidateSettings(input.Settings);
        Require(input.AsOf != default, "as_of_required", "As-of date is required.");
        Require(!string.IsNullOrWhiteSpace(input.ReportingCurrency), "reporting_currency_required", "Reporting currency is required.");

        // A null positions list also fails, under the cardinality code, because the check at the
        // next statement covers both cases.
        var sourcePositions = input.Positions;
        cancellationToken.ThrowIfCancellationRequested();
        Require(sourcePositions is not null && sourcePositions.Count <= MaxPositions,
            "position_cardinality_exceeded",
            $"At most {MaxPositions} positions are supported per calculation.");

        // Ordinal comparison means ids that differ only in case are distinct. Add returns false on
        // a repeat, so the second occurrence of an id fails.
        var positionsById = new HashSet<string>(StringComparer.Ordinal);
        foreach (var position in sourcePositions!)
        {
            Require(position is not null && !string.IsNullOrWhiteSpace(position.Id) && positionsById.Add(position.Id),
                "position_id_invalid", "Position identifiers are required and must be unique.");
            // Null values pass; otherwise quantity must lie within ±1e18, notional and volume
            // within 0–1e18, volatility within 0–10, spreads within 0–10000 bps, and returns
            // within ±10.
            RequireRange(position!.SignedQuantity, "signed_quantity", signed: true);
            RequireRange(position.GrossNotional, "gross_notional");
            RequireRange(position.AverageDailyVolume, "average_daily_volume");
            RequireRange(position.DailyVolatility, "daily_volatility", limit: 10d);
            RequireRange(position.FullSpreadBps, "full_spread_bps", limit: 10000d);
            RequireRange(position.StressFullSpreadBps, "stress_full_spread_bps", limit: 10000d);
            RequireRange(position.WorstGapReturn, "worst_gap_return", signed: true, limit: 10d);
            RequireRange(position.WorstDailyReturn, "worst_daily_return", signed: true, limit: 10d);
            // A null quantity passes here because null != 0 is true; only a literal zero must pair
            // with a null or zero notional.
            Require(position.SignedQuantity != 0 || position.GrossNotional is null or 0d,
                "signed_quantity_notional_mismatch", "A zero signed quantity cannot carry a non-zero gross notional.");
        }

        // Every position ends with exactly one entry, either from this loop or from the pool loop,
        // so the lookup by id when results are built cannot miss.
        var snapshots = new Dictionary<string, LiquidityRiskPositionResult>(StringComparer.Ordinal);
        var supported = new List<LiquidityRiskPosition>();
        foreach (var position in input.Positions)
        {
            // The snapshot is built first so each branch only overrides the fields it decides.
            var result = Snapshot(position);
            if (position.SignedQuantity == 0)
            {
                // Zero-size positions get zeroed figures and are later left out of priced totals
                // and the unvalued count.
                snapshots[position.Id] = result with { Status = "INVALID_POSITION_SIZE", GrossNotional = 0, DaysToLiquidate = 0, StressedDaysToLiquidate = 0, TradingSessions = 0, StressedTradingSessions = 0, EstimatedCost = 0, StressedEstimatedCost = 0 };
                continue;
            }

            // This test comes before the exclusion test, so a dealer-quoted CASH or excluded
            // position is still priced from its spread.
            if (position.DealerQuoted)
            {
                // Gap risk is the absolute worst gap return in bps: −0.05 gives 500 bps, or 50,000
                // on a 1,000,000 notional; a null notional gives null gap risk.
                double? gapRiskBps = position.WorstGapReturn is null ? null : Math.Abs(position.WorstGapReturn.Value) * 10000d;
                result = result with
                {
                    GapRiskBps = gapRiskBps,
                    GapRisk = position.GrossNotional * gapRiskBps / 10000,
                };

                // The position's own spread wins over the settings default; with neither, only a
                // reason is set and no cost is produced.
                var spreadBps = position.FullSpreadBps ?? input.Settings.DealerSpreadAssumptionBps;
                if (spreadBps is null)
                {
                    snapshots[position.Id] = result with { Reason = position.UnavailableReason ?? "NO_SPREAD_OR_EXIT_MODEL" };
                    continue;
                }

                var fullSpreadBps = spreadBps.Value;
                // The stressed spread is the larger of the multiplied spread and any explicit
                // stress spread: 20 bps × 3 = 60 against 80 gives 80.
                var stressedFullSpreadBps = Math.Max(
                    fullSpreadBps * input.Settings.StressSpreadMultiplier,
                    position.StressFullSpreadBps ?? 0d);
                // Labels whether the spread came from settings, from a contract-assumed value, or
                // from a quote.
                var origin = position.FullSpreadBps switch
                {
                    null => $"ASSUMED_DEALER_SPREAD_BPS={fullSpreadBps:G17}_SETTINGS_DEFAULT",
                    _ when position.FullSpreadIsAssumed => $"ASSUMED_DEALER_SPREAD_BPS={fullSpreadBps:G17}_CONTRACT_OTHER_SPREAD",
                    _ => "QUOTED_SPREAD",
                };
                // Cost is half the full spread. For 20 bps on 1,000,000 that is 10 bps, or 1,000.
                snapshots[position.Id] = result with
                {
                    Status = "DEALER_QUOTED",
                    SpreadSource = position.FullSpreadBps is null ? "DEALER_SPREAD_ASSUMPTION" : result.SpreadSource,
                    Reason = origin + "_STRESS_SPREAD_APPLIED",
                    EstimatedCostBps = fullSpreadBps / 2.0d,
                    StressedEstimatedCostBps = stressedFullSpreadBps / 2.0d,
                    EstimatedCost = position.GrossNotional * fullSpreadBps / 2.0d / 10000,
                    StressedEstimatedCost = position.GrossNotional * stressedFullSpreadBps / 2.0d / 10000,
                };
                continue;
            }

            // Exclusion applies only to positions that are not dealer-quoted; CASH and COLLATERAL
            // match case-insensitively.
            if (position.Excluded || IsOutOfScopeAssetClass(position.AssetClass))
            {
                snapshots[position.Id] = result with { Status = "EXCLUDED", Reason = position.UnavailableReason ?? "EXCLUDED_BY_INPUT" };
                continue;
            }

            // A position without a pool keeps a reason but is not modeled.
            if (string.IsNullOrWhiteSpace(position.LiquidityPoolId))
            {
                snapshots[position.Id] = result with { Reason = "NO_LIQUIDITY_POOL" };
                continue;
            }

            supported.Add(position);
        }

        // Grouping is ordinal on the pool id, so all members of a pool share one liquidation
        // model.
        var groups = supported.GroupBy(c => c.LiquidityPoolId, StringComparer.Ordinal);
        foreach (var group in groups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var positionsInGroup = group.ToArray();
            var sample = positionsInGroup[0];
            // The first non-blank reason on any member blocks the whole pool and is copied onto
            // every member.
            var reason = positionsInGroup.Select(c => c.UnavailableReason).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c));
            if (reason is null && positionsInGroup.Any(c => c.SignedQuantity is null ||
                    c.AverageDailyVolume is null ||
                    string.IsNullOrWhiteSpace(c.QuantityUnit))) reason = "INCOMPLETE_POOL_DATA";
            // Members are compared against the first member by exact equality, with null equal to
            // null. Any mismatch in unit, volume, volatility or spread blocks the pool.
            if (reason is null && positionsInGroup.Any(c => c.QuantityUnit != sample.QuantityUnit ||
                    c.AverageDailyVolume != sample.AverageDailyVolume ||
                    c.DailyVolatility != sample.DailyVolatility ||
                    c.FullSpreadBps != sample.FullSpreadBps)) reason = "POOL_METADATA_CONFLICT";
            if (reason is not null)
            {
                foreach (var candidate in positionsInGroup)
                    snapshots[candidate.Id] = Snapshot(candidate) with { Reason = reason };
                continue;
            }

            // Absolute quantities add rather than net, so +100 and −40 in one pool give 140.
            var poolGross = positionsInGroup.Sum(c => Math.Abs(c.SignedQuantity!.Value));
            var averageDailyVolume = sample.AverageDailyVolume!.Value;
            // With ADV 1000, participation 0.1 and stress multiplier 0.5, capacity is 100, stress
            // volume 500 and stressed capacity 50.
            double dailyCapacity = averageDailyVolume * input.Settings.ParticipationRate;
            var stressVolume = averageDailyVolume * input.Settings.StressVolumeMultiplier;
            var stressedVolume = averageDailyVolume * input.Settings.StressVolumeMultiplier * input.Settings.ParticipationRate;
            // The negated comparisons also catch NaN. Because settings are positive, capacity is
            // zero only when ADV is zero. The finiteness test catches division overflow.
            if (!(dailyCapacity > 0) || !(stressedVolume > 0) || !double.IsFinite(poolGross / stressedVolume))
            {
                foreach (var candidate in positionsInGroup)
                    snapshots[candidate.Id] = Snapshot(candidate) with
                    {
                        Status = "NO_VOLUME_MODEL",
                        PoolGrossQuantity = poolGross,
                        DailyCapacity = dailyCapacity,
                        StressedDailyCapacity = stressedVolume,
                        Reason = "NO_LIQUIDATION_CAPACITY",
                    };
                continue;
            }

            // From 140 and the figures above, this gives 1.4 days, 2.8 stressed days, and 2 and 3
            // trading sessions after ceiling.
            var daysToLiquidate = poolGross / dailyCapacity;
            var stressedDaysToLiquidate = poolGross / stressedVolume;
            // Stressed impact treats stress volume as ADV and stressed capacity as the daily
            // slice. A null volatility makes both impacts null, and so both costs.
            var impact = Impact(poolGross, averageDailyVolume, dailyCapacity, sample.DailyVolatility, input.Settings.ImpactCoefficient);
            var stressedImpact = Impact(
                poolGross,
                stressVolume,
                stressedVolume,
                sample.DailyVolatility * input.Settings.StressVolatilityMultiplier,
                input.Settings.ImpactCoefficient);
            // Half the full spread; a null spread makes the cost null.
            var spread = sample.FullSpreadBps / 2;
            var estimatedCostBps = spread + impact;
            var stressedEstimatedCostBps = sample.FullSpreadBps * input.Settings.StressSpreadMultiplier / 2 + stressedImpact;
            // Exit risk is σ × 2.3263 × √(days/3) × 10000. For σ 0.02 and 3 days that is about
            // 465.3 bps.
            var exitPriceRiskBps = sample.DailyVolatility * LossQuantile99 * Math.Sqrt(daysToLiquidate / 3d) * 10000;
            var stressedExitPriceRiskBps = sample.DailyVolatility * input.Settings.StressVolatilityMultiplier * LossQuantile99
                * Math.Sqrt(stressedDaysToLiquidate / 3d) * 10000;
            // Every member gets the pool's bps and day figures; money amounts scale by the
            // member's own notional, and a null notional gives null amounts.
            foreach (var candidate in positionsInGroup)
            {
                var gross = candidate.GrossNotional;
                snapshots[candidate.Id] = Snapshot(candidate) with
                {
                    Status = "MODELED",
                    PoolGrossQuantity = poolGross,
                    PositionToAdv = Math.Abs(candidate.SignedQuantity!.Value) / averageDailyVolume,
                    PoolToAdv = poolGross / averageDailyVolume,
                    DailyCapacity = dailyCapacity,
                    StressedDailyCapacity = stressedVolume,
                    DaysToLiquidate = daysToLiquidate,
                    StressedDaysToLiquidate = stressedDaysToLiquidate,
                    TradingSessions = Math.Ceiling(daysToLiquidate),
                    StressedTradingSessions = Math.Ceiling(stressedDaysToLiquidate),
                    ImpactBps = impact,
                    StressedImpactBps = stressedImpact,
                    EstimatedCostBps = estimatedCostBps,
                    StressedEstimatedCostBps = stressedEstimatedCostBps,
                    EstimatedCost = gross * estimatedCostBps / 10000,
                    StressedEstimatedCost = gross * stressedEstimatedCostBps / 10000,
                    ExitPriceRiskBps = exitPriceRiskBps,
                    StressedExitPriceRiskBps = stressedExitPriceRiskBps,
                    ExitPriceRisk = gross * exitPriceRiskBps / 10000,
                    StressedExitPriceRisk = gross * stressedExitPriceRiskBps / 10000,
                };
            }
        }

        // Results keep input order, not the order in which groups were processed.
        var results = input.Positions.Select(c => snapshots[c.Id]).ToArray();
        var modeled = results.Where(c => c.Status == "MODELED").ToArray();
        var unavailable = results.Where(c => c.Status == "NO_VOLUME_MODEL" || c.Status == "UNAVAILABLE").ToArray();
        var excluded = results.Where(c => c.Status == "EXCLUDED").ToArray();
        var quoted = results.Where(c => c.Status == "DEALER_QUOTED").ToArray();
        // A single position that is excluded, lacks a pool or lacks a volume model makes portfolio
        // costs null instead of partial.
        var costsComplete = results.All(c => c.Status is "MODELED" or "INVALID_POSITION_SIZE" or "DEALER_QUOTED");
        // Priced covers everything except zero-size positions, including dealer-quoted ones.
        var priced = results.Where(c => c.Status != "INVALID_POSITION_SIZE").ToArray();
        var gapPositions = input.Positions
            .Where(c => c.DealerQuoted && c.SignedQuantity != 0)
            .Select(c => snapshots[c.Id])
            .ToArray();
        // SumOrNull returns null on any null member, so one unpriced position nulls the total.
        var totalEstimatedCost = costsComplete ? SumOrNull(priced.Select(c => c.EstimatedCost)) : null;
        var totalStressedEstimatedCost = costsComplete ? SumOrNull(priced.Select(c => c.StressedEstimatedCost)) : null;
        var totalExitPriceRisk = SumOrNull(priced.Select(c => c.ExitPriceRisk));
        var totalStressedExitPriceRisk = SumOrNull(priced.Select(c => c.StressedExitPriceRisk));
        // Any nonzero count here makes every coverage and horizon fraction null.
        var unvaluedCount = results.Count(c => c.GrossNotional is null && c.Status != "INVALID_POSITION_SIZE");
        // Known notional includes excluded and unavailable positions, so coverage measures against
        // all valued exposure.
        var knownGrossNotional = results.Sum(c => c.GrossNotional ?? 0d);
        var modeledGrossNotional = modeled.Sum(c => c.GrossNotional ?? 0d);
        var quotedGrossNotional = quoted.Sum(c => c.GrossNotional ?? 0d);
        // Dealer-quoted positions make days incomplete, because they have no days-to-liquidate
        // figure.
        var daysComplete = results.All(c => c.Status is "MODELED" or "INVALID_POSITION_SIZE");
        // With nothing modeled, maximum days is 0 only when every position is zero-size or the
        // list is empty; otherwise it is null.
        double? maximumDays = modeled.Length != 0
            ? modeled.Max(c => c.DaysToLiquidate)
            : daysComplete ? 0d : (double?)null;
        double? stressedMaximumDays = modeled.Length != 0
            ? modeled.Max(c => c.StressedDaysToLiquidate)
            : daysComplete ? 0d : (double?)null;

        return new LiquidityRiskResult
        {
            ReportingCurrency = input.ReportingCurrency,
            AsOf = input.AsOf,
            Settings = input.Settings,
            Positions = results,
            ModeledPositionCount = modeled.Length,
            UnavailablePositionCount = unavailable.Length,
            ExcludedPositionCount = excluded.Length,
            UnvaluedPositionCount = unvaluedCount,
            KnownGrossNotional = knownGrossNotional,
            QuotedPositionCount = quoted.Length,
            ModeledGrossNotional = modeledGrossNotional,
            QuotedGrossNotional = quotedGrossNotional,
            UnavailableGrossNotional = unavailable.Sum(c => c.GrossNotional ?? 0d),
            ExcludedGrossNotional = excluded.Sum(c => c.GrossNotional ?? 0d),
            CoverageFraction = Fraction(modeledGrossNotional + quotedGrossNotional),
            ModeledMaximumDays = maximumDays,
            StressedModeledMaximumDays = stressedMaximumDays,
            PortfolioDays = daysComplete ? maximumDays : null,
            StressedPortfolioDays = daysComplete ? stressedMaximumDays : null,
            EstimatedCost = totalEstimatedCost,
            StressedEstimatedCost = totalStressedEstimatedCost,
            ExitPriceRisk = totalExitPriceRisk,
            StressedExitPriceRisk = totalStressedExitPriceRisk,
            LiquidityAdjustedLoss = totalEstimatedCost + totalExitPriceRisk,
            StressedLiquidityAdjustedLoss = totalStressedEstimatedCost + totalStressedExitPriceRisk,
            GapRisk = gapPositions.Length != 0 ? SumOrNull(gapPositions.Select(c => c.GapRisk)) : null,
            WorstDayLoss = priced.Length != 0
                ? SumOrNull(priced.Select(c => c.GrossNotional * (c.WorstDailyReturn is null ? (double?)null : Math.Abs(c.WorstDailyReturn.Value))))
                : null,
            Horizons = input.Settings.HorizonDays.Order().Select(days =>
            {
                // Each modeled position contributes notional × min(1, horizon/days). With 1.4
                // days, a 1-day horizon gives about 0.714 of the notional. Days are positive
                // because zero quantities never reach a pool. A null notional counts as zero.
                var liquidatable = modeled.Sum(c => c.GrossNotional.GetValueOrDefault() * Math.Min(1, days / c.DaysToLiquidate!.Value));
                var stressedLiquidatable = modeled.Sum(c => c.GrossNotional.GetValueOrDefault() * Math.Min(1, days / c.StressedDaysToLiquidate!.Value));
                return new LiquidityRiskHorizon
                {
                    Days = days,
                    LiquidatableNotional = liquidatable,
                    StressedLiquidatableNotional = stressedLiquidatable,
                    LiquidatableFraction = Fraction(liquidatable),
                    StressedLiquidatableFraction = Fraction(stressedLiquidatable),
                };
            }).ToArray(),
            Diagnostics =
            [
                "ALGORITHM=participation_impact_v1",
                "BASE_IMPACT_FORMULA=0.5*sigma*sqrt(order_adv)+0.5*sigma*sqrt(pool_adv)",
                "STRESS_IMPACT_USES=stressed_volume,stressed_spread,stressed_volatility",
                "LOSS_QUANTILE=0.99",
                "ZERO=ROUND_TRIP_EXIT_PRESSURE_OR_NO_ACTION_NOT_SOLVENCY_LOSS",
                "EXPOSURE=FULL_GROSS_NOTIONAL_IN_REPORTING_CURRENCY_NEVER_FX_HAIRCUT",
                "COVERAGE_SCOPE=KNOWN_GROSS_NOTIONAL",
            ],
        };

        // This local function reads the counts and totals computed above, so it gives correct
        // fractions only after those exist.
        double? Fraction(double value)
        {
            // Fractions are clamped to 0–1. With no known notional, the answer is 1 only when all
            // positions are zero-size, or when there are none.
            if (unvaluedCount > 0) return null;
            if (knownGrossNotional > 0) return Math.Clamp(value / knownGrossNotional, 0, 1);
            return results.All(c => c.Status == "INVALID_POSITION_SIZE") ? 1d : null;
        }
    }

    /// <summary>Validate settings used by the liquidity model and policy.</summary>
    public static void ValidateSettings(LiquidityRiskSettings settings)
    {
        // The null check comes first so the null-forgiving dereference that follows is reached
        // only with settings present.
        Require(settings is not null, "settings_required", "Liquidity risk settings are required.");
        // Participation and stress volume lie in (0, 1], so stressed capacity never exceeds base.
        // Spread and volatility multipliers are at least 1, so stressed figures never fall below
        // base.
        Require(IsInRange(settings!.ParticipationRate, 0d, 1d, inclusive: false),
            "participation_rate_invalid", "Participation rate must be greater than 0 and no more than 100%.");
        Require(IsInRange(settings.StressVolumeMultiplier, 0d, 1d, inclusive: false),
            "stress_volume_multiplier_invalid", "Stress volume multiplier must be greater than 0 and no more than 100%.");
        Require(IsInRange(settings.StressSpreadMultiplier, 1d, 100d, inclusive: true),
            "stress_spread_multiplier_invalid", "Stress spread multiplier must be 1x through 100x.");
        Require(IsInRange(settings.StressVolatilityMultiplier, 1d, 100d, inclusive: true),
            "stress_volatility_multiplier_invalid", "Stress volatility multiplier must be 1x through 100x.");
        Require(IsInRange(settings.ImpactCoefficient, 0d, 10d, inclusive: true),
            "impact_coefficient_invalid", "Impact coefficient must be 0 through 10.");
        Require(IsInRange(settings.StopOutLevelPct, 0d, 100d, inclusive: true),
            "stop_out_level_pct_invalid", "Stop-out level must be 0% through 100%.");
        Require(settings.DealerSpreadAssumptionBps is null ||
                IsInRange(settings.DealerSpreadAssumptionBps.Value, 0d, 10000d, inclusive: true),
            "dealer_spread_assumption_invalid", "Dealer spread assumption must be 0 through 10000 bps.");
        var horizons = settings.HorizonDays;
        // Between one and 30 horizons are allowed, each unique and within 1–3650 days.
        Require(horizons is not null && horizons.Count > 0 && horizons.Count <= 30 &&
                horizons.All(days => days > 0 && days <= 3650) &&
                horizons.Distinct().Count() == horizons.Count,
            "horizon_days_invalid", "At most 30 unique horizons from 1 through 3650 days are supported.");
    }

    /// <summary>
    /// The snapshot copies input fields and labels the spread source, but sets no status, reason or
    /// computed figure.
    /// </summary>
    private static LiquidityRiskPositionResult Snapshot(LiquidityRiskPosition c) => new()
    {
        Id = c.Id,
        Symbol = c.Symbol,
        AssetClass = c.AssetClass,
        LiquidityPoolId = c.LiquidityPoolId,
        QuantityUnit = c.QuantityUnit,
        SignedQuantity = c.SignedQuantity,
        GrossNotional = c.GrossNotional,
        AverageDailyVolume = c.AverageDailyVolume,
        WorstDailyReturn = c.WorstDailyReturn,
        SpreadSource = c.FullSpreadBps is null ? null : (c.FullSpreadIsAssumed ? "ASSUMED" : "QUOTED"),
    };

    /// <summary>
    /// Fund a set of account equity/margin snapshots against a stop-out level.
    /// </summary>
    public static IReadOnlyList<LiquidityFundingAccount> Funding(
        IEnumerable<LiquidityFundingInput> accounts,
        double stopOutLevelPct)
    {
        // The stop-out level is validated here on its own, independently of the settings object.
        Require(IsInRange(stopOutLevelPct, 0d, 100d, inclusive: true),
            "stop_out_level_pct_invalid", "Stop-out level must be 0% through 100%.");
        return accounts.Select(c =>
        {
            // Every account starts as UNAVAILABLE, and only the branches below upgrade it.
            var result = new LiquidityFundingAccount(
                c.AccountKey, "UNAVAILABLE", null, c.Equity, c.UsedMargin, null, null,
                stopOutLevelPct, null, null, c.WorstDayLoss, null);
            if (c.Equity is null || c.UsedMargin is null)
                return result with { Reason = c.UnavailableReason ?? "NO_MODELED_EXPOSURE" };

            var equity = c.Equity.Value;
            var used = c.UsedMargin.Value;
            // Non-finite equity or margin, or negative used margin, falls back to the input
            // reason.
            if (!double.IsFinite(equity) || !double.IsFinite(used) || used < 0)
                return result with { Reason = c.UnavailableReason ?? "NO_MODELED_EXPOSURE" };
            // With no margin in use, free margin equals equity and no margin level is computed.
            if (used == 0)
                return result with { Status = "NO_USED_MARGIN", FreeMargin = equity, Reason = "NO_MARGIN_IN_USE" };

            // With equity 10,000, used margin 4,000 and a 50% stop-out level, this gives 8,000, a
            // 250% margin level and 6,000 free. With a 100,000 notional the adverse move is 8%;
            // with a 2,000 worst-day loss it is 4 days.
            var lossToStopOut = equity - stopOutLevelPct / 100 * used;
            return result with
            {
                Status = "MODELED",
                FreeMargin = equity - used,
                MarginLevelPct = equity / used * 100,
                LossToStopOut = lossToStopOut,
                AdverseMovePctToStopOut = c.GrossNotional is > 0
                    ? lossToStopOut / c.GrossNotional.Value * 100
                    : null,
                WorstDaysToStopOut = c.WorstDayLoss is > 0
                    ? lossToStopOut / c.WorstDayLoss.Value
                    : null,
            };
        }).ToArray();
    }

    /// <summary>
    /// The pool is split into full-capacity days plus a final partial day, and the square-root
    /// participation of each is weighted by its share of the pool.
    /// </summary>
    private static double? Impact(double poolGross, double averageDailyVolume, double dailyCapacity, double? dailyVolatility, double coefficient)
    {
        if (dailyVolatility is null) return null;
        // For pool 140 and capacity 100, the last day is 40; an exact multiple such as 200 gives
        // 0, so every day counts as full.
        var lastDayQuantity = poolGross <= dailyCapacity ? poolGross : poolGross % dailyCapacity;
        // The example gives (100/140)·√0.1 + (40/140)·√0.04 ≈ 0.283, so with coefficient 0.5 and σ
        // 0.02 the impact is about 28.3 bps.
        var participation = (poolGross - lastDayQuantity) / poolGross * Math.Sqrt(dailyCapacity / averageDailyVolume)
            + lastDayQuantity / poolGross * Math.Sqrt(lastDayQuantity / averageDailyVolume);
        return 10000d * coefficient * dailyVolatility.Value * participation;
    }

    private static bool IsOutOfScopeAssetClass(string assetClass) =>
        assetClass.Equals("CASH", StringComparison.OrdinalIgnoreCase) ||
        assetClass.Equals("COLLATERAL", StringComparison.OrdinalIgnoreCase);

    private static bool IsInRange(double value, double minimum, double maximum, bool inclusive = true)
    {
        // NaN and infinity are always rejected. A non-inclusive range excludes only the lower
        // bound; the upper bound is always inclusive.
        if (!double.IsFinite(value)) return false;
        return inclusive ? value >= minimum && value <= maximum : value > minimum && value <= maximum;
    }

    private static void RequireRange(double? value, string field, bool signed = false, double limit = 1e18)
    {
        // Null passes. The signed flag moves the lower bound from 0 to −limit.
        var valid = value is null || IsInRange(value.Value, signed ? -limit : 0d, limit, inclusive: true);
        Require(valid, "invalid_" + field, field + " is outside the supported range.");
    }

    private static void Require(bool condition, string code, string message)
    {
        // The code string lets callers tell failures apart without parsing the message.
        if (!condition)
            throw new LiquidityRiskException(code, message);
    }

    /// <summary>
    /// Stops and returns null at the first null. An empty sequence gives 0.
    /// </summary>
    internal static double? SumOrNull(IEnumerable<double?> values)
    {
        var total = 0d;
        foreach (var value in values)
        {
            if (value is null) return null;
            total += value.Value;
        }

        return total;
    }
}
