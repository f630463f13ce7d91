using System.Text.Json;
using WELVORO.Api.Models;
using App.Conversion;
using WELVORO.Api.Serialization;

namespace WELVORO.Api.Services;

/// <summary>
/// A candidate's full backtest as the portfolio evaluator and the cTrader comparison read it: the
/// file backtests/&lt;backtestId&gt;.json in the optimization's folder, null when it is not stored.
/// The optimization service stores candidate rows only (result.json), so a candidate's full
/// backtest stands there only where it was saved beside them.
/// </summary>
public partial class OptimizationResultSerializer
{
    public async Task<BacktestResultResponse?> LoadOptimizationBacktestAsync(string optimizationId, string backtestId)
    {
        NameValidation.ValidateName(optimizationId, nameof(optimizationId));
        NameValidation.ValidateName(backtestId, nameof(backtestId));
        var path = Path.Combine(_jobsDirectory, optimizationId, "backtests", backtestId + ".json");
        if (!File.Exists(path))
            return null;
        try
        {
            return WelvoroJsonSerializer.Deserialize<BacktestResultResponse>(await File.ReadAllTextAsync(path).ConfigureAwait(false));
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Optimization backtest '{optimizationId}/{backtestId}' cannot be read: {ex.Message}", ex);
        }
    }

    /// <summary>The bars stored with a candidate's full backtest; null when it is not stored.</summary>
    public async Task<List<BarDto>?> LoadBacktestBarsAsync(string optimizationId, string backtestId, BacktestRunManifest manifest)
    {
        var backtest = await LoadOptimizationBacktestAsync(optimizationId, backtestId).ConfigureAwait(false);
        return backtest?.Bars;
    }
}
