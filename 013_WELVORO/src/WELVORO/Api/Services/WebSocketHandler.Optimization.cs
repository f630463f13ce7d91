using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class WebSocketHandler
{
    /// <summary>An optimization's data-preparation step, with its counts and phase.</summary>
    public Task BroadcastOptimizationDataPreparationAsync(string optimizationId, string status, int totalCombinations, string? phase, RunDataPreparationStatusDto dataPreparation) =>
        BroadcastToAllAsync(new
        {
            Type = "optimization_data_preparation",
            OptimizationId = optimizationId,
            Status = status,
            TotalCombinations = totalCombinations,
            Phase = phase,
            DataPreparation = dataPreparation
        });

    /// <summary>One finished candidate backtest of an optimization.</summary>
    public Task BroadcastOptimizationBacktestAsync(string optimizationId, OptimizationBacktestCompleteMessage message) =>
        BroadcastToAllAsync(message);

    /// <summary>A walk-forward's progress over its windows.</summary>
    public Task BroadcastWalkForwardProgressAsync(string jobId, int currentWindow, int totalWindows, string? currentPhase, double progressPercent, string? phase, RunDataPreparationStatusDto? dataPreparation) =>
        BroadcastToAllAsync(new
        {
            Type = "walkforward_progress",
            JobId = jobId,
            CurrentWindow = currentWindow,
            TotalWindows = totalWindows,
            CurrentPhase = currentPhase,
            ProgressPercent = progressPercent,
            Phase = phase,
            DataPreparation = dataPreparation
        });

    /// <summary>One finished walk-forward window, with its metrics and the runs behind them.</summary>
    public Task BroadcastWalkForwardWindowCompleteAsync(string jobId, int windowNumber, double? inSampleMetric, double? outOfSampleMetric, Dictionary<string, object>? optimizedParameters, string? optimizationId, string? validationBacktestId, string? inSampleBacktestId, WalkForwardBacktestSummary? inSampleSummary) =>
        BroadcastToAllAsync(new
        {
            Type = "walkforward_window_complete",
            JobId = jobId,
            WindowNumber = windowNumber,
            InSampleMetric = inSampleMetric,
            OutOfSampleMetric = outOfSampleMetric,
            OptimizedParameters = optimizedParameters,
            OptimizationId = optimizationId,
            ValidationBacktestId = validationBacktestId,
            InSampleBacktestId = inSampleBacktestId,
            InSampleSummary = inSampleSummary
        });

    /// <summary>A walk-forward's end: its status, robustness score, average out-of-sample metric and error.</summary>
    public Task BroadcastWalkForwardCompleteAsync(string jobId, string status, double? robustnessScore, double? averageOutOfSampleMetric, string? error) =>
        BroadcastToAllAsync(new
        {
            Type = "walkforward_complete",
            JobId = jobId,
            Status = status,
            RobustnessScore = robustnessScore,
            AverageOutOfSampleMetric = averageOutOfSampleMetric,
            Error = error
        });

    /// <summary>A batch optimization's progress over its optimizations.</summary>
    public Task BroadcastBatchProgressAsync(string batchId, int completedOptimizations, int totalOptimizations, double progressPercent) =>
        BroadcastToAllAsync(new
        {
            Type = "batch_optimization_progress",
            BatchId = batchId,
            CompletedOptimizations = completedOptimizations,
            TotalOptimizations = totalOptimizations,
            ProgressPercent = progressPercent
        });

    /// <summary>One finished backtest of a batch: its status and figures.</summary>
    public Task BroadcastBatchBacktestItemCompleteAsync(string batchId, string backtestId, string algorithm, string? symbol, string status,
        decimal? totalReturnPct, decimal? maxDrawdownPct, decimal? timeWeightedTradeProfit, decimal? profitFactor, decimal? winRate,
        int? totalTrades, decimal? finalEquity, string? error) =>
        BroadcastToAllAsync(new
        {
            Type = "batch_backtest_item_complete",
            BatchId = batchId,
            BacktestId = backtestId,
            Algorithm = algorithm,
            Symbol = symbol,
            Status = status,
            TotalReturnPct = totalReturnPct,
            MaxDrawdownPct = maxDrawdownPct,
            TimeWeightedTradeProfit = timeWeightedTradeProfit,
            ProfitFactor = profitFactor,
            WinRate = winRate,
            TotalTrades = totalTrades,
            FinalEquity = finalEquity,
            Error = error
        });
}
