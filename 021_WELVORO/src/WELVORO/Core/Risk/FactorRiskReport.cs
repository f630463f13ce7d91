/*
 * Immutable result records: one holds a named scenario's portfolio return, P&L and per-asset
 * returns, with optional propagated and severe figures; the other holds one dated validation point
 * pairing a forecast volatility and value at risk with a realized return.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Core.Risk;

public sealed record FactorRiskScenarioResult(string Name, double PortfolioReturn, double PortfolioPnl,
	IReadOnlyDictionary<string, double> AssetReturns)
{
	/// <summary>
	/// Starts as an empty dictionary, so it is never null unless explicitly initialized to null.
	/// </summary>
	public IReadOnlyDictionary<string, double> PropagatedFactorShocks { get; init; } = new Dictionary<string, double>();
	public IReadOnlyDictionary<string, double> PropagatedAssetReturns { get; init; } = new Dictionary<string, double>();
	/// <summary>
	/// Null means no propagated value was set.
	/// </summary>
	public double? PropagatedPortfolioReturn { get; init; }
	public double? PropagatedPortfolioPnl { get; init; }
	public double? SevereReturn { get; init; }
	public double? SeverePnl { get; init; }
}

public sealed record FactorRiskValidationPoint(DateOnly TrainingEnd, DateOnly Date,
	double ForecastDailyVolatility, double ValueAtRisk95, double RealizedReturn, bool Breach)
{
	/// <summary>
	/// Stays false unless set in an initializer, since it is not a positional parameter.
	/// </summary>
	public bool Breach99 { get; init; }
}
