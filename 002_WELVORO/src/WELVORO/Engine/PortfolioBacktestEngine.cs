/*
 * Turns per-strategy equity curves and trade records into one weighted portfolio evaluation.
 * Prepare checks every slice, reduces each curve to one UTC close per calendar day, and builds the
 * sorted union of all days. It then fills a date-major matrix of cumulative returns, carrying each
 * strategy's last known close forward. Run checks the weights against the prepared strategy ids
 * and passes the matrix and weights to NativeEngine, which yields the portfolio value series and
 * risk figures. It then scales each active strategy's equity and trade profits by its cash
 * allocation to build per-strategy and portfolio metrics, and checks the constraint set. One
 * prepared result can be passed to Run many times with different weights.
 */
using System.Buffers;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using WELVORO.Optimization.Portfolio;

namespace WELVORO.Engine;

/// <summary>
/// Computes portfolio evaluation metrics by aggregating per-strategy results.
/// Does NOT simulate or substitute missing strategies.
/// </summary>
public sealed class PortfolioBacktestEngine
{
    /// <summary>
    /// Collapses a raw equity curve to at most one point per UTC calendar day, keeping the last
    /// observation of each day. For example, points at 09:00 with 100 and 17:00 with 105 on the
    /// same day become a single point at 00:00 with 105. An empty curve yields an empty list.
    /// Non-UTC, DateTime.MaxValue, non-ascending or nonpositive points throw InvalidDataException.
    /// </summary>
    public static IReadOnlyList<PortfolioEquityPoint> ToUtcDailyCloses(string strategyId, IReadOnlyList<PortfolioEquityPoint> sourceCurve)
    {
        ArgumentNullException.ThrowIfNull(sourceCurve);
        if (string.IsNullOrWhiteSpace(strategyId))
            throw new ArgumentException("Strategy id is required.", nameof(strategyId));
        var daily = new List<PortfolioEquityPoint>();
        DateTime? previousTimestamp = null;
        foreach (var point in sourceCurve)
        {
            if (point.Timestamp.Kind != DateTimeKind.Utc)
                throw new InvalidDataException($"Strategy '{strategyId}' equity timestamp is not UTC.");
            if (point.Timestamp == DateTime.MaxValue)
                throw new InvalidDataException($"Strategy '{strategyId}' has an invalid equity timestamp.");
            // The ordering check uses the raw timestamp, not the truncated day, so points within a
            // day must also ascend. This keeps same-day points adjacent, so comparing only against
            // the last stored day is enough.
            if (previousTimestamp.HasValue && point.Timestamp <= previousTimestamp.Value)
                throw new InvalidDataException($"Strategy '{strategyId}' equity timestamps must be strictly ascending.");
            if (point.Equity <= 0m)
                throw new InvalidDataException($"Strategy '{strategyId}' has invalid equity at {point.Timestamp:O}.");
            // Truncates to midnight UTC; the time of day is dropped, so every point on a date maps
            // to the same key.
            var day = new DateTime(point.Timestamp.Year, point.Timestamp.Month, point.Timestamp.Day, 0, 0, 0, DateTimeKind.Utc);
            var normalized = new PortfolioEquityPoint(day, point.Equity);
            // A later point on an already stored day replaces the earlier one rather than adding a
            // second entry.
            if (daily.Count > 0 && daily[^1].Timestamp == day)
                daily[^1] = normalized;
            else
                daily.Add(normalized);
            previousTimestamp = point.Timestamp;
        }
        return daily;
    }

    /// <summary>
    /// Validates all slices and builds the shared date axis and return matrix consumed by Run. The
    /// first pass validates and collects daily closes. The second pass needs the complete date
    /// union, so it cannot be merged into the first.
    /// </summary>
    public PreparedPortfolioBacktestData Prepare(IReadOnlyList<StrategyBacktestSlice> slices)
    {
        ArgumentNullException.ThrowIfNull(slices);
        if (slices.Count == 0)
            throw new ArgumentException("Portfolio slices are required.", nameof(slices));
        // Materializing once gives both passes the same indexed sequence, and it fixes the
        // strategy order used for matrix columns.
        var materializedSlices = slices.ToList();
        var strategyIds = new string[materializedSlices.Count];
        var strategies = new HashSet<string>(StringComparer.Ordinal);
        // SortedSet keeps the union ascending and merges days that several strategies share, which
        // the merge loop below relies on.
        var union = new SortedSet<DateTime>();
        var dailyClosesByStrategy = new Dictionary<string, IReadOnlyList<PortfolioEquityPoint>>(materializedSlices.Count, StringComparer.Ordinal);
        for (var strategyIndex = 0; strategyIndex < materializedSlices.Count; strategyIndex++)
        {
            var slice = materializedSlices[strategyIndex] ?? throw new InvalidDataException($"Portfolio slice {strategyIndex} is null.");
            if (string.IsNullOrWhiteSpace(slice.StrategyId))
                throw new InvalidDataException($"Portfolio slice {strategyIndex} has an empty strategy identifier.");
            strategyIds[strategyIndex] = slice.StrategyId;
            if (!strategies.Add(slice.StrategyId))
                throw new InvalidDataException($"Duplicate portfolio strategy identifier '{slice.StrategyId}'.");
            if (slice.StartingEquity <= 0m)
                throw new InvalidDataException($"Strategy '{slice.StrategyId}' has nonpositive starting equity.");
            // Requires at least two raw points. Two points on the same day still collapse to a
            // single daily close.
            if (slice.EquityCurve.Count < 2)
                throw new InvalidDataException($"Strategy '{slice.StrategyId}' curve is not differentiable.");
            var dailyCloses = ToUtcDailyCloses(slice.StrategyId, slice.EquityCurve);
            if (dailyCloses.Count == 0)
                throw new InvalidDataException($"Strategy '{slice.StrategyId}' has no daily UTC equity observations.");
            dailyClosesByStrategy.Add(slice.StrategyId, dailyCloses);
            foreach (var point in dailyCloses) union.Add(point.Timestamp);
            // Trade times are checked against the raw first and last timestamps, not the
            // day-truncated ones, so trades are bounded by the actual sampled span.
            ValidateSlice(slice, slice.EquityCurve[0].Timestamp, slice.EquityCurve[^1].Timestamp);
        }
        var timestamps = union.ToArray();
        var timestampTicks = timestamps.Select(x => x.Ticks).ToArray();
        // Date-major layout: the entry for a date and strategy sits at dateIndex * strategyCount +
        // strategyIndex. With 3 dates and 2 strategies, strategy 1 on date 2 is at 2*2+1 = 5. The
        // checked product throws OverflowException rather than wrapping to a wrong size.
        var returns = new double[checked(timestamps.Length * materializedSlices.Count)];
        for (var strategyIndex = 0; strategyIndex < materializedSlices.Count; strategyIndex++)
        {
            var slice = materializedSlices[strategyIndex];
            var curve = dailyClosesByStrategy[slice.StrategyId];
            var pointIndex = 0;
            var dateIndex = 0;
            // On dates before a strategy's first daily close, equity stays at StartingEquity, so
            // its return there is 0.
            var strategyEquity = slice.StartingEquity;
            // Two-pointer merge: both the curve and the union are ascending, so each curve point
            // is consumed once. A date with no close for this strategy reuses its latest earlier
            // close.
            while (dateIndex < timestamps.Length)
            {
                while (pointIndex < curve.Count && curve[pointIndex].Timestamp <= timestamps[dateIndex]) strategyEquity = curve[pointIndex++].Equity;
                // Stores the cumulative return against StartingEquity, not the previous day.
                // Starting equity 1000 with a carried close of 1100 gives 0.1.
                returns[dateIndex * materializedSlices.Count + strategyIndex] = (double)((strategyEquity - slice.StartingEquity) / slice.StartingEquity);
                dateIndex++;
            }
        }
        return new PreparedPortfolioBacktestData(materializedSlices, strategyIds, timestamps, timestampTicks, returns, dailyClosesByStrategy);
    }

    /// <summary>
    /// Cross-checks each trade row against its typed trade and rebuilds the closed-trade count, win
    /// rate and profit factor. The slice's stored summary must equal these exactly, as decimals, or
    /// the whole Prepare call fails.
    /// </summary>
    private static void ValidateSlice(StrategyBacktestSlice slice, DateTime firstEquityTimestamp, DateTime lastEquityTimestamp)
    {
        if (slice.Trades is null)
            throw new InvalidDataException($"Strategy '{slice.StrategyId}' is missing trade evidence.");
        var ids = new HashSet<long>();
        var resolved = 0;
        var profitable = 0;
        var grossProfit = 0m;
        var grossLoss = 0m;
        foreach (var source in slice.Trades)
        {
            if (source is null)
                throw new InvalidDataException($"Strategy '{slice.StrategyId}' has a null portfolio trade row.");
            var trade = source.Trade ?? throw new InvalidDataException($"Portfolio trade row for strategy '{slice.StrategyId}' is missing typed trade evidence.");
            // Adding before the positivity check means a repeated Id is reported as a duplicate
            // even when it is also nonpositive.
            if (!ids.Add(trade.Id))
                throw new InvalidDataException($"Strategy '{slice.StrategyId}' has duplicate trade Id {trade.Id}.");
            if (trade.Id <= 0) throw new InvalidDataException($"Strategy '{slice.StrategyId}' has nonpositive source Id.");
            if (!string.Equals(trade.Tag, slice.StrategyId, StringComparison.Ordinal))
                throw new InvalidDataException($"Portfolio trade Id {trade.Id} belongs to '{trade.Tag}', not strategy '{slice.StrategyId}'.");
            if (!string.Equals(trade.ReportingCurrency, source.ReportingCurrency, StringComparison.Ordinal))
                throw new InvalidDataException($"Portfolio trade Id {trade.Id} reporting currency does not match its strategy slice.");
            if (!string.Equals(trade.ExecutionAccountId, source.ExecutionAccountId, StringComparison.Ordinal))
                throw new InvalidDataException($"Portfolio trade Id {trade.Id} execution account does not match its strategy slice.");
            if (string.IsNullOrWhiteSpace(source.ReportingCurrency) || string.IsNullOrWhiteSpace(source.ExecutionAccountId))
                throw new InvalidDataException($"Portfolio trade Id {trade.Id} is missing reporting account provenance.");
            if (string.IsNullOrWhiteSpace(source.BrokerId) || string.IsNullOrWhiteSpace(source.BrokerAccountId))
                throw new InvalidDataException($"Portfolio trade Id {trade.Id} is missing broker account provenance.");
            if (string.IsNullOrWhiteSpace(source.InstrumentSymbol))
                throw new InvalidDataException($"Portfolio trade Id {trade.Id} is missing its instrument symbol.");
            if (!Symbol.Parse(source.InstrumentSymbol).Equals(trade.Symbol))
                throw new InvalidDataException($"Portfolio trade Id {trade.Id} symbol does not match canonical source evidence.");
            // A non-blank InstrumentId is rejected; rows are accepted only with that field empty
            // or whitespace.
            if (!string.IsNullOrWhiteSpace(source.InstrumentId))
                throw new InvalidDataException($"Portfolio trade Id {trade.Id} has an unexpected instrument identifier.");
            if (trade.Quantity <= 0m)
                throw new InvalidDataException($"Portfolio trade Id {trade.Id} has nonpositive quantity.");
            if (trade.EntryPrice <= 0m)
                throw new InvalidDataException($"Portfolio trade Id {trade.Id} has nonpositive entry price.");
            if (trade.EntryTime.Kind != DateTimeKind.Utc)
                throw new InvalidDataException($"Portfolio trade Id {trade.Id} entry time is not UTC.");
            // Bounds are inclusive on both ends.
            if (trade.EntryTime < firstEquityTimestamp || trade.EntryTime > lastEquityTimestamp)
                throw new InvalidDataException($"Portfolio trade Id {trade.Id} entry time is outside the equity sample range.");
            // An open trade may not carry an exit time, exit price, or either profit figure from
            // the source row.
            if (trade.IsOpen && (trade.ExitTime.HasValue || trade.ExitPrice.HasValue || source.GrossProfitReportingCurrency.HasValue || source.NetProfitReportingCurrency.HasValue))
                throw new InvalidDataException($"Open portfolio trade Id {trade.Id} carries resolved trade evidence.");
            if (trade.ExitTime.HasValue)
            {
                if (trade.ExitTime.Value.Kind != DateTimeKind.Utc)
                    throw new InvalidDataException($"Portfolio trade Id {trade.Id} exit time is not UTC.");
                // Only the upper bound is checked here. The lower bound follows from the next
                // check together with the entry range check.
                if (trade.ExitTime.Value > lastEquityTimestamp)
                    throw new InvalidDataException($"Portfolio trade Id {trade.Id} exit time is outside the equity sample range.");
                if (trade.ExitTime.Value < trade.EntryTime)
                    throw new InvalidDataException($"Portfolio trade Id {trade.Id} exits before it enters.");
            }
            if (!trade.IsOpen)
            {
                if (!trade.ExitPrice.HasValue || trade.ExitPrice.Value <= 0m || !trade.ExitTime.HasValue)
                    throw new InvalidDataException($"Resolved portfolio trade Id {trade.Id} is missing positive exit evidence.");
                if (!trade.NetProfitReportingCurrency.HasValue)
                    throw new InvalidDataException($"Resolved portfolio trade Id {trade.Id} is missing net profit.");
                if (!trade.GrossProfitReportingCurrency.HasValue)
                    throw new InvalidDataException($"Resolved portfolio trade Id {trade.Id} is missing gross profit.");
                // Nullable arithmetic: if gross, commission or swap is null, the expected value is
                // null. Gross 50, commission 2 and swap -1 give 47.
                var expectedNetProfit = source.GrossProfitReportingCurrency - trade.CommissionReportingCurrency + trade.SwapReportingCurrency;
                if (source.NetProfitReportingCurrency != expectedNetProfit)
                    throw new InvalidDataException($"Portfolio trade Id {trade.Id} net profit is inconsistent with persisted components.");
                if (source.NetProfitReportingCurrency != trade.NetProfitReportingCurrency)
                    throw new InvalidDataException($"Portfolio trade Id {trade.Id} net profit differs between representations.");
                if (source.GrossProfitReportingCurrency != trade.GrossProfitReportingCurrency)
                    throw new InvalidDataException($"Portfolio trade Id {trade.Id} gross profit differs between representations.");
                resolved++;
                // A trade with exactly zero net profit counts as resolved but adds to neither
                // profits nor losses.
                if (trade.NetProfitReportingCurrency.Value > 0m)
                {
                    profitable++;
                    grossProfit += trade.NetProfitReportingCurrency.Value;
                }
                if (trade.NetProfitReportingCurrency.Value < 0m) grossLoss += Math.Abs(trade.NetProfitReportingCurrency.Value);
            }
        }
        if (resolved != slice.TotalTrades)
            throw new InvalidDataException($"Strategy '{slice.StrategyId}' summary total does not match closed trade evidence.");
        // Expressed as a percentage: 3 profitable out of 4 resolved gives 75.
        var winRate = resolved == 0 ? 0m : (decimal)profitable / resolved * 100m;
        // Gross profit 300 against gross loss 100 gives 3. With profits but no losses the result
        // is decimal.MaxValue, and with no resolved trades it is 0. The slice summary must use the
        // same conventions to pass.
        var profitFactor = resolved == 0 ? 0m : grossLoss > 0m ? grossProfit / grossLoss : grossProfit > 0m ? decimal.MaxValue : 0m;
        if (slice.WinRate != winRate)
            throw new InvalidDataException($"Strategy '{slice.StrategyId}' win rate does not match closed trade evidence.");
        if (slice.ProfitFactor != profitFactor)
            throw new InvalidDataException($"Strategy '{slice.StrategyId}' profit factor does not match closed trade evidence.");
    }

    /// <summary>
    /// Convenience overload that repeats the full Prepare validation on every call.
    /// </summary>
    public PortfolioBacktestSliceResult Run(decimal portfolioStartingCash, IReadOnlyDictionary<string, double> weights, IReadOnlyList<StrategyBacktestSlice> slices, PortfolioConstraintSet constraints)
        => Run(portfolioStartingCash, weights, Prepare(slices), constraints);

    /// <summary>
    /// Evaluates one weight vector against prepared data. Zero-weight strategies stay in the native
    /// weight array as 0 but are left out of the per-strategy metrics, the trade statistics and the
    /// active count.
    /// </summary>
    public PortfolioBacktestSliceResult Run(decimal portfolioStartingCash, IReadOnlyDictionary<string, double> weights, PreparedPortfolioBacktestData prepared, PortfolioConstraintSet constraints)
    {
        ArgumentNullException.ThrowIfNull(weights);
        ArgumentNullException.ThrowIfNull(prepared);
        // Weights are checked against every prepared id before filtering, so a key naming an
        // unknown strategy fails even if its weight is 0.
        var activeWeights = Normalize(weights, prepared.StrategyIds);
        var slices = prepared.Slices.Where(s => activeWeights.GetValueOrDefault(s.StrategyId) > 0).ToList();
        ArgumentNullException.ThrowIfNull(constraints);
        if (portfolioStartingCash <= 0m)
            throw new ArgumentOutOfRangeException(nameof(portfolioStartingCash), "Portfolio starting cash must be positive.");
        // Any gross-exposure limit is rejected outright, because exposure is not computed here.
        if (constraints.MaxGrossExposure.HasValue)
            throw new NotSupportedException("Portfolio gross exposure constraints are not supported.");
        if (slices.Count == 0)
            throw new InvalidOperationException("Portfolio has no active strategies.");

        // Rented arrays can be longer than requested, so every use below is sliced to the exact
        // strategy or timestamp count.
        var weightArray = ArrayPool<double>.Shared.Rent(prepared.StrategyIds.Length);
        var portfolioValues = ArrayPool<double>.Shared.Rent(prepared.Timestamps.Length);
        var equity = new List<PortfolioEquityPoint>(prepared.Timestamps.Length);
        try
        {
            for (var i = 0; i < prepared.StrategyIds.Length; i++) weightArray[i] = activeWeights.GetValueOrDefault(prepared.StrategyIds[i]);
            // portfolioValues receives one portfolio value per prepared timestamp. The returned
            // aggregate supplies final equity, total return, drawdown, step jump and annualized
            // return.
            var aggregate = NativeEngine.PortfolioCombineEquityInto(
                prepared.TimestampTicks, prepared.CumulativeReturns, prepared.StrategyIds.Length,
                weightArray.AsSpan(0, prepared.StrategyIds.Length), decimal.ToDouble(portfolioStartingCash),
                portfolioValues.AsSpan(0, prepared.Timestamps.Length));
            var risk = NativeEngine.OptimizationEquityRiskMetrics(prepared.TimestampTicks, portfolioValues.AsSpan(0, prepared.Timestamps.Length), 0.5);
            // Each native double goes through ToDecimal, so a nonfinite or out-of-range value
            // aborts the run with ArithmeticException.
            for (var i = 0; i < prepared.Timestamps.Length; i++) equity.Add(new PortfolioEquityPoint(prepared.Timestamps[i], ToDecimal(portfolioValues[i], "portfolio equity")));

            var finalEquity = ToDecimal(aggregate.FinalEquity, "portfolio final equity");
            var totalReturn = ToDecimal(aggregate.TotalReturnPct, nameof(aggregate.TotalReturnPct));
            var drawdown = ToDecimal(aggregate.MaxDrawdownPct, nameof(aggregate.MaxDrawdownPct));
            var maxStepJump = ToDecimal(aggregate.MaxStepJumpPct, nameof(aggregate.MaxStepJumpPct));
            var timeWeightedProfit = 0m;
            var totalTrades = 0;
            var resolvedTrades = 0;
            var profitableTrades = 0;
            var grossProfit = 0m;
            var grossLoss = 0m;
            var strategyMetrics = new Dictionary<string, StrategyMetricsSummary>(StringComparer.Ordinal);

            foreach (var slice in slices)
            {
                var dailyCloses = prepared.DailyClosesByStrategy[slice.StrategyId];
                // Cash 10000 with weight 0.25 gives an allocation of 2500.
                var allocation = portfolioStartingCash * (decimal)activeWeights[slice.StrategyId];
                // Applies the strategy's cumulative return at its last daily close to its
                // allocation. Starting equity 1000 with a last close of 1200 turns 2500 into 3000,
                // a 20% return.
                var sliceFinalEquity = allocation * (1m + (dailyCloses[^1].Equity - slice.StartingEquity) / slice.StartingEquity);
                var strategyReturn = allocation != 0m ? (sliceFinalEquity - allocation) / allocation * 100m : 0m;
                if (slice.StartingEquity <= 0m)
                    throw new InvalidDataException($"Strategy '{slice.StrategyId}' has nonpositive starting equity.");
                // Converts the strategy's own currency amounts into portfolio amounts: 2500 / 1000
                // = 2.5. It is positive because the weight and the cash are both positive here.
                var multiplier = allocation / slice.StartingEquity;
                var strategyTradeProfit = slice.TimeWeightedTradeProfit * multiplier;
                timeWeightedProfit += strategyTradeProfit;
                var resolvedTradePoints = slice.Trades.Where(point => !point.IsOpen).ToList();
                strategyMetrics[slice.StrategyId] = new StrategyMetricsSummary
                {
                    StrategyId = slice.StrategyId,
                    StartingEquity = allocation,
                    FinalEquity = sliceFinalEquity,
                    TotalReturnPct = strategyReturn,
                    MaxDrawdownPct = MaxDrawdownPercent(slice.StartingEquity, dailyCloses),
                    TimeWeightedTradeProfit = strategyTradeProfit,
                    ProfitFactor = slice.ProfitFactor,
                    WinRate = slice.WinRate,
                    TotalTrades = slice.TotalTrades,
                };
                // Zero-profit trades add to grossProfit but not to profitableTrades. Wins are
                // counted on the raw sign, which matches the scaled sign because the multiplier is
                // positive.
                foreach (var tradeProfit in resolvedTradePoints)
                {
                    if (tradeProfit.NetProfitReportingCurrency is not { } rawProfit)
                        throw new InvalidDataException($"Resolved portfolio trade Id {tradeProfit.Id} is missing persisted total profit.");
                    var profit = rawProfit * multiplier;
                    if (profit >= 0m) grossProfit += profit;
                    else grossLoss += Math.Abs(profit);
                    resolvedTrades++;
                    if (rawProfit > 0m) profitableTrades++;
                }
                // Trade counts come from the slice summaries, which Prepare has already matched to
                // the closed-trade evidence.
                totalTrades += slice.TotalTrades;
            }
            var tradeWinRate = resolvedTrades > 0 ? (decimal)profitableTrades / resolvedTrades * 100m : 0m;
            // Same conventions as in ValidateSlice, but computed over the allocation-scaled
            // profits of all active strategies combined.
            var profitFactor = resolvedTrades <= 0 ? 0m : grossLoss > decimal.Zero ? grossProfit / grossLoss : grossProfit > decimal.Zero ? decimal.MaxValue : 0m;
            // Left null when there is no positive drawdown or no annualized return, instead of
            // dividing by zero.
            decimal? calmar = drawdown > 0m && aggregate.AnnualizedReturnPct.HasValue
                ? ToDecimal(aggregate.AnnualizedReturnPct.Value, "portfolio annualized return") / drawdown
                : null;
            // Exposure and concurrency fields are null because this engine aggregates equity
            // curves only and never reconstructs positions.
            var metrics = new PortfolioMetricsSummary
            {
                StartingEquity = portfolioStartingCash,
                FinalEquity = finalEquity,
                TotalReturnPct = totalReturn,
                MaxDrawdownPct = drawdown,
                MaxStepJumpPct = maxStepJump,
                TimeWeightedTradeProfit = timeWeightedProfit,
                SharpeRatio = risk.Metrics.HasSharpeRatio != 0 ? ToDecimal(risk.Metrics.SharpeRatio, nameof(risk.Metrics.SharpeRatio)) : null,
                SortinoRatio = risk.Metrics.HasSortinoRatio != 0 ? ToDecimal(risk.Metrics.SortinoRatio, nameof(risk.Metrics.SortinoRatio)) : null,
                AnnualizedVolatilityPct = risk.HasAnnualizedVolatility != 0 ? ToDecimal(risk.AnnualizedVolatility, nameof(risk.AnnualizedVolatility)) * 100m : null,
                CalmarRatio = calmar,
                WinRate = tradeWinRate,
                ProfitFactor = profitFactor,
                AvgGrossExposure = null,
                MaxGrossExposure = null,
                AvgConcurrentPositions = null,
                MaxConcurrentPositions = null,
                TotalTrades = totalTrades,
            };
            // The full normalized weight map is passed, including zero entries. Only the count of
            // positive-weight strategies is used as the active count.
            var violations = Evaluate(constraints, activeWeights, metrics, slices.Count);
            return new PortfolioBacktestSliceResult
            {
                Metrics = metrics,
                PortfolioEquity = new PortfolioEquitySeries { SamplingContract = "daily_utc_last_equity", Points = equity },
                PortfolioExposure = null,
                PerStrategyMetrics = strategyMetrics,
                ConstraintViolations = violations,
            };
        }
        finally
        {
            // Returned even when a validation or conversion throws. The equity list already holds
            // decimal copies, so nothing kept in the result refers to the pooled arrays.
            ArrayPool<double>.Shared.Return(portfolioValues);
            ArrayPool<double>.Shared.Return(weightArray);
        }
    }

    /// <summary>
    /// Validates weights without rescaling them. Every prepared id gets its given weight or 0, and
    /// unknown keys are rejected. Each value must lie in [0, 1], and the sum must be within 1e-9 of
    /// 1. Given ids A, B and C and weights {A: 0.6, B: 0.4}, C receives 0.
    /// </summary>
    private static Dictionary<string, double> Normalize(IReadOnlyDictionary<string, double> weights, IEnumerable<string> strategyIds)
    {
        var ids = strategyIds.Distinct(StringComparer.Ordinal).ToList();
        var unknown = weights.Keys.FirstOrDefault(id => !ids.Contains(id, StringComparer.Ordinal));
        if (unknown is not null)
            throw new InvalidDataException($"Portfolio weight references unknown strategy '{unknown}'.");
        var normalized = ids.ToDictionary(id => id, id => weights.GetValueOrDefault(id, 0.0), StringComparer.Ordinal);
        if (normalized.Values.Any(value => !double.IsFinite(value) || value < 0 || value > 1))
            throw new InvalidDataException("Portfolio strategy weights must be finite and bounded.");
        var sum = normalized.Values.Sum();
        if (!double.IsFinite(sum) || Math.Abs(sum - 1.0) > 1e-9)
            throw new InvalidDataException("Portfolio strategy weights must sum to one.");
        return normalized;
    }

    /// <summary>
    /// Converts a native double into decimal. NaN and infinities are rejected first; magnitudes
    /// beyond decimal's range raise OverflowException on the cast, which is rethrown as
    /// ArithmeticException naming the value.
    /// </summary>
    private static decimal ToDecimal(double value, string identifier)
    {
        if (!double.IsFinite(value))
            throw new ArithmeticException($"Native portfolio value '{identifier}' is nonfinite.");

        try
        {
            return (decimal)value;
        }
        catch (OverflowException exception)
        {
            throw new ArithmeticException($"Native portfolio value '{identifier}' cannot be represented as decimal.", exception);
        }
    }

    /// <summary>
    /// Walks the daily closes, carrying the peak and maximum drawdown through
    /// NativeEngine.UpdateEquity. The peak starts at StartingEquity, so a first close below it
    /// already counts as drawdown. The result is scaled by 100 to give a percentage figure.
    /// </summary>
    private static decimal MaxDrawdownPercent(decimal startingEquity, IReadOnlyList<PortfolioEquityPoint> equity)
    {
        var peak = startingEquity;
        var drawdown = decimal.Zero;
        foreach (var point in equity)
        {
            var update = NativeEngine.UpdateEquity(point.Equity, 0m, peak, drawdown);
            peak = update.PeakEquity;
            drawdown = update.MaxDrawdown;
        }
        return drawdown * 100m;
    }

    /// <summary>
    /// Collects every violated limit rather than stopping at the first one, and marks each
    /// violation as HardReject. An empty list means no configured limit was exceeded.
    /// </summary>
    private static List<RiskViolation> Evaluate(PortfolioConstraintSet constraints, IReadOnlyDictionary<string, double> weights, PortfolioMetricsSummary metrics, int activeCount)
    {
        var violations = new List<RiskViolation>();
        if (activeCount < constraints.MinActiveStrategies)
            violations.Add(new RiskViolation { Code = "MIN_ACTIVE", Message = "Active strategy count below minimum.", Value = activeCount, Threshold = constraints.MinActiveStrategies, Severity = "HardReject" });
        if (activeCount > constraints.MaxActiveStrategies)
            violations.Add(new RiskViolation { Code = "MAX_ACTIVE", Message = "Active strategy count exceeded.", Value = activeCount, Threshold = constraints.MaxActiveStrategies, Severity = "HardReject" });
        // DefaultIfEmpty keeps Max from throwing on an empty map.
        var maxWeight = weights.Values.DefaultIfEmpty(0).Max();
        if (constraints.MaxSingleStrategyWeight.HasValue && maxWeight > (double)constraints.MaxSingleStrategyWeight.Value)
            violations.Add(new RiskViolation { Code = "WEIGHT", Message = "Strategy weight exceeded.", Value = maxWeight, Threshold = (double)constraints.MaxSingleStrategyWeight.Value, Severity = "HardReject" });
        // Compares the percentage figure directly with the constraint, so the limit must be given
        // in the same percentage units.
        if (constraints.MaxDrawdownPct.HasValue && metrics.MaxDrawdownPct > constraints.MaxDrawdownPct.Value)
            violations.Add(new RiskViolation { Code = "DRAWDOWN", Message = "Portfolio drawdown exceeded.", Value = (double)metrics.MaxDrawdownPct, Threshold = (double)constraints.MaxDrawdownPct.Value, Severity = "HardReject" });
        return violations;
    }
}
