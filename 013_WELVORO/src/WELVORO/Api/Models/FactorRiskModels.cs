/*
 * Defines the API shapes for liquidity-risk analysis. A request names the assets, lookback and
 * optional overrides, and a research record describes each asset around a proxy definition. The
 * response pairs the liquidity result with a list of data-coverage records. Accessors derived on
 * the asset record are left out of JSON, so only the fields underneath them are serialized.
 */
using WELVORO.Core.Risk;

namespace WELVORO.Api.Models;

public sealed record LiquidityRiskResearchAsset(
	FactorRiskProxyDefinition? Proxy,
	double Weight,
	decimal? MarketValue,
	decimal? Price,
	double? RtAverageSpread)
{
	/// <summary>The names the liquidity analysis reads the proxy, its id and the round-trip spread (bps) under.</summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public FactorRiskProxyDefinition Source => Proxy ?? throw new ArgumentException("A liquidity-risk asset requires a proxy.");
	/// <summary>
	/// Unlike Source, a missing proxy gives an empty key here rather than an exception.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public string AssetKey => Proxy?.Id ?? string.Empty;
	[System.Text.Json.Serialization.JsonIgnore]
	public double? FullSpreadBps => RtAverageSpread;

	/// <summary>Units held; when unset the weight of the portfolio value is used.</summary>
	public decimal? Quantity { get; init; }
	public decimal? ContractMultiplier { get; init; }
	/// <summary>
	/// When left unset, this is Exchange, the enum's zero value.
	/// </summary>
	public LiquidityRiskLiquidityClass LiquidityClass { get; init; }
}

/// <summary>Whether an asset is liquidated into exchange volume or priced by a dealer's quote.</summary>
public enum LiquidityRiskLiquidityClass
{
	Exchange,
	DealerQuoted,
}

public sealed record LiquidityRiskHoldingsRequest(
	DateTime AsOfDate,
	int LookbackDays,
	List<string> Assets,
	string? YearlyTradingDays,
	decimal? PortfolioValue,
	List<FactorRiskHoldingHistoryOverride>? HistoryOverrides,
	List<FactorRiskCurrencyConversion>? CurrencyConversions,
	LiquidityRiskSettings? Risk);

/// <summary>
/// Records for an asset the date, proxy, bar counts, intraday source and spread inputs used, plus
/// any conversion of market value into the portfolio currency.
/// </summary>
public sealed record LiquidityRiskDataCoverage(
	string Asset,
	string DateUsed,
	FactorRiskProxyDefinition? Proxy,
	bool HadSplitPreFiltering,
	string? DataProvider,
	int DailyBarCount,
	int IntradayBarCount,
	DateOnly? IntradayEarliestDate,
	DateOnly? IntradayLatestDate,
	string? IntradaySource,
	string? IntradayQuality,
	string? IntradayTimeframe,
	DateTimeOffset IntradayFetchedAtUtc,
	decimal? MarketValue,
	decimal? Price,
	decimal? PortfolioSharesUsed,
	decimal? ShareOverride,
	double? EvaluationHalfSpread,
	string? EvaluationHalfSpreadSource,
	double? RtAverageSpread,
	double? SpreadLag1BarWeight,
	int EvaluationOrRtSpreadLookbackDays,
	string? PortfolioCurrency,
	double? PortfolioCurrencyConversionRate,
	double? MarketValueInPortfolioCurrency);

/// <summary>
/// The last two values default to null, so a response can be built from the first four alone.
/// </summary>
public sealed record LiquidityRiskAnalysisResponse(
	string AsOfDate,
	string? YearlyTradingDays,
	LiquidityRiskResult Liquidity,
	IReadOnlyList<LiquidityRiskDataCoverage> DataCoverage,
	FactorRiskHoldingsDataResult? PreparedHoldingsData = null,
	IReadOnlyList<string>? HistoryOverrideWarnings = null);
