using System;

namespace WELVORO.Engine.Portfolio;

/// <summary>
/// Represents a snapshot of account equity at a specific point in time during backtesting.
/// </summary>
/// <remarks>EquityPoint instances are typically used to track and analyze changes in account value over time
/// during trading simulations or historical backtests. Each point captures the total equity, available cash, and any
/// unrealized profit at a given timestamp, enabling detailed evaluation of account performance and risk
/// characteristics.</remarks>
public readonly record struct EquityPoint(DateTime Timestamp, decimal Equity, decimal Cash, decimal UnrealizedProfit);
