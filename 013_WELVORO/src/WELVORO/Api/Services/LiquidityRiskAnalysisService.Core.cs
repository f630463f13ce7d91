/*
 * Builds liquidity-risk positions from daily bars and hands them to the engine for one as-of date.
 * A holdings run loads account positions and turns each one that has a factor proxy into a
 * weighted research asset. It then takes the same path as a bar run and adds its own warnings and
 * loaded data to the answer. For every asset, a position and a coverage row are built together in
 * request order, from the asset's own values where given and from the last bar otherwise. Settings
 * fall back to defaults when the request has none, and the catalog type supplies starting
 * requests.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using WELVORO.Core.Risk;

namespace WELVORO.Api.Services;

/// <summary>
/// The liquidity analysis's constructor and the two runs the risk-run
/// executor calls. Each asset's daily bars over the lookback give its average daily volume,
/// volatility and worst moves; the library's <see cref="LiquidityRiskEngine"/> models the exit.
/// </summary>
public sealed partial class LiquidityRiskAnalysisService
{
    /// <summary>
    /// Only positions for which IsCountLimited is true count toward this limit, so excluded
    /// holdings never make a request fail.
    /// </summary>
    private const int MaxHoldings = 128;

    public LiquidityRiskAnalysisService(LiquidityRiskDataService liquidityDataService, FactorRiskHoldingsDataService holdingsDataService)
    {
        _liquidityDataService = liquidityDataService;
        _holdingsDataService = holdingsDataService;
    }

    /// <summary>The asset classes whose liquidity is checked as currency and crypto pairs.</summary>
    private static class DefaultAssetProviders
    {
        public const string AssetClassFx = FactorRiskAssetClasses.Forex;
        public const string AssetClassCrypto = FactorRiskAssetClasses.Crypto;
    }

    /// <summary>
    /// A null settings object is accepted, in line with AnalyzeBarsAsync falling back to new
    /// default settings.
    /// </summary>
    private static void ValidateSettings(LiquidityRiskSettings? settings)
    {
        if (settings is not null)
            LiquidityRiskEngine.ValidateSettings(settings);
    }

    /// <summary>
    /// Assets are loaded one after another, each awaited before the next. Positions and coverage
    /// rows therefore keep the request's asset order, and a failed load ends the run with no
    /// result.
    /// </summary>
    public async Task<LiquidityRiskAnalysisResponse> AnalyzeBarsAsync(LiquidityRiskResearchRequest request, CancellationToken ct)
    {
        ValidateResearchRequest(request);
        var positions = new List<LiquidityRiskPosition>();
        var coverage = new List<LiquidityRiskDataCoverage>();
        foreach (var asset in request.Assets)
        {
            var (position, row) = await BuildPositionAsync(request, asset, ct).ConfigureAwait(false);
            positions.Add(position);
            coverage.Add(row);
        }

        // Only the calendar date of AsOfUtc is kept, and the currency is upper-cased, e.g. "usd"
        // becomes "USD".
        var result = _engine.Calculate(new LiquidityRiskInput
        {
            AsOf = DateOnly.FromDateTime(request.AsOfUtc),
            ReportingCurrency = request.ReportingCurrency.ToUpperInvariant(),
            Positions = positions,
            Settings = request.Settings ?? new LiquidityRiskSettings(),
        }, ct);
        // The date string uses the same yyyy-MM-dd pattern as the coverage rows.
        return new LiquidityRiskAnalysisResponse(request.AsOfUtc.ToString("yyyy-MM-dd"), null, result, coverage);
    }

    /// <summary>
    /// The holdings of the named accounts become research assets (each position with a factor
    /// proxy, weighted by its market value) and are analysed as bars are.
    /// </summary>
    public async Task<LiquidityRiskAnalysisResponse> AnalyzeHoldingsAsync(LiquidityRiskHoldingsRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The holdings request gets fixed arguments (a false flag, an empty string, "daily" and a
        // default model request), with null lists replaced by empty ones.
        var holdings = await _holdingsDataService.LoadAsync(new FactorRiskHoldingsRequest(
            false, request.Assets ?? [], "", "daily", null, request.HistoryOverrides ?? [], new FactorRiskModelRequest(),
            request.CurrencyConversions ?? []), ct).ConfigureAwait(false);
        // The limit is checked after loading, so an oversized account is read in full before being
        // rejected.
        if (holdings.Positions.Count(IsCountLimited) > MaxHoldings)
            throw new ArgumentException($"At most {MaxHoldings} liquidity-risk holdings are supported per request.");
        // An explicit PortfolioValue wins over the holdings' NAV; with neither, the run stops
        // instead of weighting against an unknown total.
        var value = request.PortfolioValue ?? holdings.Nav
            ?? throw new InvalidDataException("The holdings have no net asset value to weight their positions.");
        // Positions without a factor proxy are left out of the analysis but named here, so they
        // are reported rather than silently dropped.
        var warnings = holdings.Positions
            .Where(position => position.FactorProxy is null)
            .Select(position => $"Holding {position.Symbol} has no liquidity data source and is left out.")
            .ToList();
        // Weight is market value over portfolio value: a 250,000 holding in a 1,000,000 portfolio
        // gets 0.25. A zero portfolio value gives weight 0 instead of dividing by zero, and a
        // missing market value counts as 0.
        var assets = holdings.Positions
            .Where(position => position.FactorProxy is not null)
            .Select(position => new LiquidityRiskResearchAsset(position.FactorProxy, value == 0m ? 0d : (double)((position.MarketValue ?? 0m) / value),
                position.MarketValue, position.CurrentPriceBase, null) { Quantity = position.Quantity })
            .ToList();
        // The bar request uses a fixed "1d" interval and takes its reporting currency from the
        // loaded holdings, not from the holdings request.
        var research = new LiquidityRiskResearchRequest(request.AsOfDate, request.LookbackDays, "1d", value, assets, request.Risk)
        {
            ReportingCurrency = holdings.ReportingCurrency,
        };
        var response = await AnalyzeBarsAsync(research, ct).ConfigureAwait(false);
        // The computed result and coverage are kept; the copy only adds the holdings-specific
        // fields.
        return response with
        {
            YearlyTradingDays = request.YearlyTradingDays,
            PreparedHoldingsData = holdings,
            HistoryOverrideWarnings = warnings,
        };
    }

    /// <summary>
    /// The notional is chosen in order: the given market value, then quantity times price times
    /// multiplier, then weight times portfolio value. For example, 10 contracts at 50 with
    /// multiplier 100 give 50,000.
    /// </summary>
    private async Task<(LiquidityRiskPosition, LiquidityRiskDataCoverage)> BuildPositionAsync(
        LiquidityRiskResearchRequest request, LiquidityRiskResearchAsset asset, CancellationToken ct)
    {
        var proxy = LiquidityRiskDataService.NormalizeProxyDefinition(asset.Source);
        var bars = await _liquidityDataService.LoadDailyBarsAsync(proxy, request.AsOfUtc, request.LookbackSessions, ct).ConfigureAwait(false);
        var multiplier = asset.ContractMultiplier ?? 1m;
        // A given price wins; otherwise the last bar's close is used, and with no bars the price
        // stays null.
        var price = asset.Price ?? bars.LastOrDefault()?.Close;
        // Without a quantity, the derived quantity is notional over price times multiplier, e.g.
        // 50,000 / (50 × 100) = 10 contracts. A missing or non-positive price leaves the quantity
        // null.
        var notional = asset.MarketValue
            ?? (asset.Quantity is { } held && price is { } quoted ? held * quoted * multiplier : (decimal)asset.Weight * request.PortfolioValue);
        // Quantities and volumes are both counted in units (contracts for a multiplied asset).
        double? quantity = asset.Quantity is { } units
            ? (double)units
            : price is > 0m ? (double)(notional / (price.Value * multiplier)) : null;
        // Each bar is paired with the next, so n bars give n-1 close-to-close returns; closes of
        // 100 then 102 give 0.02.
        var returns = bars.Zip(bars.Skip(1), (previous, current) => (double)(current.Close / previous.Close - 1m)).ToList();
        // Gap returns compare each open with the previous close: a previous close of 100 and an
        // open of 97 give -0.03.
        var gaps = bars.Zip(bars.Skip(1), (previous, current) => (double)(current.Open / previous.Close - 1m)).ToList();
        // Volatility needs two returns, that is three bars, while the unavailable reason is set
        // only below two bars. Exactly two bars therefore give a worst return but no volatility.
        // The pool id joins feed and symbol, so one symbol on two feeds pools separately.
        var position = new LiquidityRiskPosition
        {
            Id = asset.AssetKey,
            Symbol = proxy.Symbol,
            AssetClass = proxy.AssetClass,
            LiquidityPoolId = proxy.DataFeedId + ":" + proxy.Symbol,
            QuantityUnit = multiplier == 1m ? "units" : "contracts",
            SignedQuantity = quantity,
            GrossNotional = (double)Math.Abs(notional),
            AverageDailyVolume = bars.Count == 0 ? null : (double)bars.Average(bar => bar.QuantityVolume),
            DailyVolatility = returns.Count < 2 ? null : StandardDeviation(returns),
            FullSpreadBps = asset.FullSpreadBps,
            DealerQuoted = asset.LiquidityClass == LiquidityRiskLiquidityClass.DealerQuoted,
            UnavailableReason = bars.Count < 2 ? "NO_MARKET_DATA" : "",
            WorstDailyReturn = returns.Count == 0 ? null : returns.Min(),
            WorstGapReturn = gaps.Count == 0 ? null : gaps.Min(),
        };
        // The coverage row carries half the requested full spread (10 bps gives 5) and a "request"
        // label only when a spread was given. Its timestamp is taken when the row is built.
        var coverage = new LiquidityRiskDataCoverage(
            asset.AssetKey, request.AsOfUtc.ToString("yyyy-MM-dd"), proxy, false, proxy.DataFeedId, bars.Count, 0,
            null, null, null, null, null, DateTimeOffset.UtcNow, asset.MarketValue, price, (decimal?)quantity, asset.Quantity,
            asset.FullSpreadBps / 2, asset.FullSpreadBps is null ? null : "request", asset.RtAverageSpread, null,
            request.LookbackSessions, request.ReportingCurrency, 1d, (double)notional);
        return (position, coverage);
    }

    /// <summary>
    /// Sample standard deviation with n-1 in the denominator: returns of 0.01 and 0.03 have mean
    /// 0.02 and give sqrt(0.0002 / 1) ≈ 0.0141. The only caller passes at least two values.
    /// </summary>
    private static double StandardDeviation(IReadOnlyList<double> values)
    {
        var mean = values.Average();
        return Math.Sqrt(values.Sum(value => (value - mean) * (value - mean)) / (values.Count - 1));
    }
}

/// <summary>The liquidity-risk catalog: default research and holdings requests to start from.</summary>
public static class LiquidityRiskCatalogService
{
    /// <summary>
    /// The as-of date is yesterday's UTC date at midnight, marked as UTC. The defaults analyse one
    /// asset at full weight in a 1,000,000 portfolio over 20 days.
    /// </summary>
    public static LiquidityRiskCatalog Build()
    {
        var asOf = DateTime.SpecifyKind(DateTime.UtcNow.Date.AddDays(-1), DateTimeKind.Utc);
        var proxy = new FactorRiskProxyDefinition("spy", "SPY", "", "", "", "SPY", "massive", "", FactorRiskAssetClasses.Equity, "", "USD", null, "", "");
        return new LiquidityRiskCatalog(
            new LiquidityRiskResearchRequest(asOf, 20, "1d", 1_000_000m, [new LiquidityRiskResearchAsset(proxy, 1d, null, null, null)], new LiquidityRiskSettings()),
            new LiquidityRiskHoldingsRequest(asOf, 20, [], null, null, [], [], new LiquidityRiskSettings()),
            proxy.Symbol,
            "Liquidity risk reads daily bars from the data folder; nothing is downloaded.",
            "Days to liquidate, exit cost and liquidity-adjusted loss of each position at the participation rate of its average daily volume.");
    }
}

/// <summary>Fixed texts of the liquidity-risk routes' errors.</summary>
public static class LiquidityRiskErrorMessages
{
    public const string GenericResearchUnavailable = "Liquidity risk research data is not readable by the runtime process.";
}
