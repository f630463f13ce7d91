/*
 * Immutable snapshot of a portfolio cTrader job: status, timing, strategy progress, optional error
 * and an optional final result.
 */
using System;
using WELVORO.Api.Models;
using WELVORO.Optimization.Portfolio;

namespace WalkForwardAudit;

internal sealed record PortfolioCTraderResultRecord(
    PortfolioJobStatus Status,
    DateTime StartedAtUtc,
    DateTime? CompletedAtUtc,
    int CompletedStrategies,
    int TotalStrategies,
    double ProgressPct,
    string? Error,
    PortfolioCTraderOptimizationResult? Result);
