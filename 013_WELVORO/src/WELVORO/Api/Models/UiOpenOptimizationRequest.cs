/*
 * Six positional records each pair a strategy id with one kind of run request. They share one
 * shape and differ only in the payload type. When a caller omits the optional members, Restart and
 * SkipLicenseCheck are false and Name and Description are null.
 */
using WELVORO.Optimization;
using WELVORO.Optimization.Portfolio;

namespace WELVORO.Api.Models;

/// <summary>
/// StrategyId and Request are required and come first, so positional callers can leave off any
/// trailing optional arguments.
/// </summary>
public sealed record UiOpenOptimizationRequest(
    string StrategyId,
    OptimizationRequest Request,
    bool Restart = false,
    string? Name = null,
    string? Description = null,
    bool SkipLicenseCheck = false);

public sealed record UiOpenBacktestRequest(
    string StrategyId,
    BacktestRequest Request,
    bool Restart = false,
    string? Name = null,
    string? Description = null,
    bool SkipLicenseCheck = false);

public sealed record UiOpenBatchOptimizationRequest(
    string StrategyId,
    BatchOptimizationRequest Request,
    bool Restart = false,
    string? Name = null,
    string? Description = null,
    bool SkipLicenseCheck = false);

/// <summary>
/// Portfolio optimization takes its payload from the Portfolio namespace, which is why that using
/// directive is present.
/// </summary>
public sealed record UiOpenPortfolioOptimizationRequest(
    string StrategyId,
    PortfolioOptimizationRequest Request,
    bool Restart = false,
    string? Name = null,
    string? Description = null,
    bool SkipLicenseCheck = false);

public sealed record UiOpenBatchBacktestRequest(
    string StrategyId,
    BatchBacktestRequest Request,
    bool Restart = false,
    string? Name = null,
    string? Description = null,
    bool SkipLicenseCheck = false);

/// <summary>
/// The walk-forward wrapper has the same members and defaults as the other five.
/// </summary>
public sealed record UiOpenWalkForwardRequest(
    string StrategyId,
    WalkForwardRequest Request,
    bool Restart = false,
    string? Name = null,
    string? Description = null,
    bool SkipLicenseCheck = false);
