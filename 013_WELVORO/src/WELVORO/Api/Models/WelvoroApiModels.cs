/*
 * Defines immutable records that carry backtest margin settings, execution account settings and
 * results, and continuous futures roll data. The execution account settings record can be built
 * positionally or through an object initializer. Its alias properties write through to the
 * positional members, so both routes fill the same state and compare equal.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

public sealed record BacktestEffectiveMarginScheduleSettings(
    string MarginMode,
    int Leverage,
    string MarginCallPolicy,
    string ModelFailurePolicy,
    decimal StopOutLevel,
    string Aggregation,
    List<BacktestLeverageTierRequest> LeverageTiers);

public sealed record BacktestEffectiveExecutionAccountSettings(
    string AccountId,
    string Provider,
    string AccountMode,
    string DepositCurrency,
    decimal InitialDeposit,
    string MarginMode,
    string CommissionSchedule,
    bool HedgingEnabled,
    decimal? MaxLeverage,
    string SwapMode,
    bool SwapsEnabled,
    BacktestContentFingerprint ContentFingerprint,
    BacktestPercentageSwapValuationRequest PercentageSwapValuation)
{
    /// <summary>Settings built member by member, as the backtest service records them.</summary>
    public BacktestEffectiveExecutionAccountSettings()
        : this(string.Empty, string.Empty, string.Empty, string.Empty, 0m, string.Empty, string.Empty, false, null, string.Empty, false, null!, null!)
    {
    }

    // The members the backtest service records; those standing in the record under another name
    // read and set that member.
    public string Id { get => AccountId; init => AccountId = value; }
    /// <summary>
    /// Each alias has no field of its own. In an initializer such as { AccountId = "a", Id = "b" }
    /// the assignments run in order, so the later one, Id, leaves AccountId as "b".
    /// </summary>
    public string BrokerId { get => Provider; init => Provider = value; }
    public string AccountCurrency { get => DepositCurrency; init => DepositCurrency = value; }
    public decimal StartingCash { get => InitialDeposit; init => InitialDeposit = value; }
    public string AccountingMode { get => AccountMode; init => AccountMode = value; }
    public string TotalMarginCalculationMode { get => MarginMode; init => MarginMode = value; }
    public bool EnableSwaps { get => SwapsEnabled; init => SwapsEnabled = value; }
    /// <summary>
    /// A null assigned here is stored in ContentFingerprint as is; the getter only widens the
    /// declared type to nullable.
    /// </summary>
    public BacktestContentFingerprint? SwapRatesFingerprint { get => ContentFingerprint; init => ContentFingerprint = value!; }
    /// <summary>
    /// These four members are outside the positional constructor and Deconstruct, yet record
    /// equality still compares them.
    /// </summary>
    public string BrokerAccountId { get; init; } = string.Empty;
    public bool EnforceMargin { get; init; }
    public decimal StopOutLevelPct { get; init; }
    public string MarginLiquidationPolicy { get; init; } = string.Empty;
}

public sealed record BacktestExecutionAccountResultDto(
    string AccountId,
    string Provider,
    string AccountMode,
    string DepositCurrency,
    string MarginMode,
    string SwapMode,
    decimal InitialBalance,
    decimal FinalBalance,
    decimal FinalEquity,
    decimal TotalSwap,
    bool HedgingEnabled);

/// <summary>
/// Rolls holds the per-roll entries; RollCount and the totals are stored beside them as given, not
/// computed from the list here.
/// </summary>
public sealed record BacktestContinuousFuturesRollsDto(
    string Root,
    string RollPolicy,
    string AdjustmentMethod,
    int RollCount,
    decimal TotalAdjustment,
    decimal TotalRollCost,
    decimal TotalSlippage,
    List<BacktestContinuousFuturesRollDto> Rolls);
