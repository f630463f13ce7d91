using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Core.Models;
using WELVORO.Optimization;

namespace WELVORO.Api.Models;

/// <summary>
/// Record equality compares the List members by reference, so two manifests built from separate
/// lists with identical contents are not equal.
/// </summary>
public sealed record BacktestRunManifest(
    BacktestHistoricalQuoteExecutionProvenance HistoricalQuoteExecution,
    BacktestRequest Request,
    string ExecutionSettingsFile,
    string ExecutionSettingsFileSha256,
    double FixedSlippagePips,
    bool EnableProcessPricingSlippage,
    bool UseFileSlippageSettingsWhenEnableModelSelected,
    string ExecutionSlippageFile,
    string ExecutionSlippageSettingsSha256,
    List<BacktestEffectiveExecutionAccountSettings> ExecutionAccounts,
    List<BacktestEffectiveMarginScheduleSettings> MarginSchedules,
    int ActiveExecutionAccountIndex,
    List<BacktestContentFingerprint> ExecutionAccountCredentialFiles,
    List<BacktestMarketDataFingerprint> MarketDataArtifacts,
    List<BacktestEffectiveInstrumentSettings> InstrumentSettings,
    List<BacktestMarketDepthFingerprint> MarketDepthArtifacts,
    List<BacktestMarketDataDependencyFingerprint> MarketDataDependencies,
    BacktestFuturesAutoRollManifest FuturesAutoRoll,
    string PolicyVersion)
{
    /// <summary>
    /// Redeclared with a public setter, so only this list can be replaced after construction; the
    /// other members stay init-only.
    /// </summary>
    public List<BacktestMarketDataDependencyFingerprint> MarketDataDependencies { get; set; } = MarketDataDependencies;

    /// <summary>The execution accounts as the run applied them (the cTrader comparison reads them under this name).</summary>
    [JsonIgnore]
    public List<BacktestEffectiveExecutionAccountSettings> EffectiveExecutionAccounts => ExecutionAccounts;

    /// <summary>The dispatch mode the run was started with, by AlgorithmDispatchMode name.</summary>
    [JsonIgnore]
    public string? EffectiveAlgorithmDispatchMode => Request?.AlgorithmDispatchMode;

    /// <summary>How the stored equity curve was cut (anchored at the start, ...); null for a curve kept whole.</summary>
    public string? PersistedEquityCurveContract { get; init; }

    /// <summary>The engine runtime the run used, which the portfolio evaluator's forward check reads.</summary>
    public string? EffectiveEngineRuntime { get; init; }
}
