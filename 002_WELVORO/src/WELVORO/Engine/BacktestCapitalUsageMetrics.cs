/*
 * Summarises a backtest's profit, drawdown and margin usage in a record that System.Text.Json
 * reads strictly, rejecting unknown members and requiring the marked ones. Its only logic,
 * CalculateDrawdownRatio, divides annualised profit by drawdown and gives null where no ratio can
 * be formed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WELVORO.Engine;

/// <summary>
/// Immutable capital efficiency and margin-usage summary derived from
/// engine account observations.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record BacktestCapitalUsageMetrics
{
	public const string CurrentObservationContract =
		"engine-accounting-observations-v1";

	public const decimal AnnualisationSeconds = 31556952m;

	/// <summary>
	/// JsonRequired makes reading fail when the key is absent, so the default of 1 applies only to
	/// objects built in code.
	/// </summary>
	[JsonRequired]
	public int SchemaVersion { get; init; } = 1;

	[JsonRequired]
	public string ObservationContract { get; init; } = CurrentObservationContract;

	public required string ReportingCurrency { get; init; }
	public required DateTime StartUtc { get; init; }
	public required DateTime EndUtc { get; init; }
	public required decimal DurationSeconds { get; init; }

	public required decimal NetProfitMoney { get; init; }

	/// <summary>
	/// A null value is still written as an explicit null, and reading requires the key to be
	/// present.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.Never)]
	[JsonRequired]
	public decimal? AnnualisedNetProfitMoney { get; init; }

	public required decimal MaxEquityDrawdownMoney { get; init; }
	public required DateTime MaxDrawdownPeakUtc { get; init; }
	public required decimal MaxDrawdownPeakEquity { get; init; }
	public required DateTime MaxDrawdownTroughUtc { get; init; }
	public required decimal MaxDrawdownTroughEquity { get; init; }

	public required decimal PeakUsedMarginMoney { get; init; }
	public required DateTime PeakMarginUtc { get; init; }
	public required decimal MarginTimeIntegralMoneySeconds { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.Never)]
	[JsonRequired]
	public decimal? TimeWeightedAverageUsedMarginMoney { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.Never)]
	[JsonRequired]
	public decimal? AnnualisedProfitToMaxDrawdownRatio { get; init; }

	public required bool MeasurementComplete { get; init; }

	public required IReadOnlyList<string> IncompleteReasons { get; init; }

	/// <summary>
	/// False when engine coverage stopped before the requested interval.
	/// </summary>
	public required bool RequestedIntervalComplete { get; init; }

	public static decimal? CalculateDrawdownRatio(
		decimal? annualProfit,
		decimal drawdown)
	{
		// A missing profit or a drawdown of zero or less gives no ratio, which avoids dividing by
		// zero or by a negative. For example, a profit of 12000 over a drawdown of 4000 returns 3.
		if (annualProfit == null ||
			drawdown <= 0)
		{
			return null;
		}

		try
		{
			return annualProfit.Value / drawdown;
		}
		catch (OverflowException)
		{
			// Decimal division overflows when a very large profit meets a tiny drawdown, and that
			// case also yields null.
			return null;
		}
	}
}
