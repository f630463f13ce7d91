/*
 * Holds one optimization candidate's backtest outcome as the engine produced it. The constructor
 * stores every argument in its backing field unchanged, and most members only read those fields
 * back. Result, PriceData and ResampledPrimaryBars can be replaced after construction.
 * ExecutionAccounts, MarginSchedules and PortfolioReportingCurrency are set through an object
 * initializer or keep their defaults.
 */
using WELVORO.Api.Models;
using WELVORO.Engine;

namespace WELVORO.Api.Services;

/// <summary>
/// The result's constructor and members over its fields, as the optimization engine writes them
/// and the job, its summary and the parameter comparer read them.
/// </summary>
public sealed partial class OptimizationBacktestResult
{
    /// <summary>
    /// No argument is checked or copied, so the dictionaries and the instrument list stay shared
    /// with whoever passed them in, and a later change through the caller's reference shows up
    /// here.
    /// </summary>
    public OptimizationBacktestResult(
        string backtestId,
        Dictionary<string, object> parameters,
        Dictionary<string, object> effectiveParameters,
        List<BacktestInstrumentRequest> instruments,
        string? primaryInstrumentId,
        BacktestRunManifest? runManifest,
        DateTime startDate,
        DateTime endDate,
        BacktestResult? result,
        double? targetMetricValue,
        double? selectionMetricValue,
        bool success,
        string? error,
        long executionTimeMs)
    {
        _backtestId = backtestId;
        _parameters = parameters;
        _effectiveParameters = effectiveParameters;
        _instruments = instruments;
        _primaryInstrumentId = primaryInstrumentId;
        _runManifest = runManifest;
        _startDate = startDate;
        _endDate = endDate;
        _result = result;
        _targetMetricValue = targetMetricValue;
        _selectionMetricValue = selectionMetricValue;
        _success = success;
        _error = error;
        _executionTimeMs = executionTimeMs;
    }

    public string BacktestId => _backtestId;
    public Dictionary<string, object> Parameters => _parameters;
    public Dictionary<string, object> EffectiveParameters => _effectiveParameters;
    /// <summary>
    /// This is the same list the constructor received, typed as read-only; it is not a snapshot.
    /// </summary>
    public IReadOnlyList<BacktestInstrumentRequest> Instruments => _instruments;
    public string? PrimaryInstrumentId => _primaryInstrumentId;
    /// <summary>
    /// Init-only, with an empty array unless an object initializer after the constructor sets it,
    /// so readers never see null by default.
    /// </summary>
    public IReadOnlyList<BacktestExecutionAccountRequest> ExecutionAccounts { get; init; } = Array.Empty<BacktestExecutionAccountRequest>();
    public IReadOnlyList<BacktestMarginScheduleRequest> MarginSchedules { get; init; } = Array.Empty<BacktestMarginScheduleRequest>();
    /// <summary>
    /// "Native" is the value when no reporting currency is given.
    /// </summary>
    public string PortfolioReportingCurrency { get; init; } = "Native";
    public BacktestRunManifest? RunManifest => _runManifest;
    public DateTime StartDate => _startDate;
    public DateTime EndDate => _endDate;

    /// <summary>The full result; the job drops it once the summary is taken, to keep memory flat.</summary>
    public BacktestResult? Result { get => _result; set => _result = value; }

    public double? TargetMetricValue => _targetMetricValue;
    public double? SelectionMetricValue => _selectionMetricValue;
    public bool Success => _success;
    public string? Error => _error;
    public long ExecutionTimeMs => _executionTimeMs;
    /// <summary>
    /// The constructor never sets these bar lists, so they stay null until a caller assigns them.
    /// </summary>
    public List<BarDto>? PriceData { get => _priceData; set => _priceData = value; }
    public List<BarDto>? ResampledPrimaryBars { get => _resampledPrimaryBars; set => _resampledPrimaryBars = value; }
}
