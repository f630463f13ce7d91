using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

/// <summary>
/// Record equality compares LeverageTiers by reference, so two settings with the same tiers in
/// separate lists are unequal.
/// </summary>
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
    BacktestPercentageSwapValuationRequest PercentageSwapValuation);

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
/// Rolls is compared by list reference under record equality; equal roll contents held in different
/// lists make the records unequal.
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
