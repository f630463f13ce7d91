using Backtesting;
using WELVORO.Api.Models;
using WELVORO.Core.Risk;

namespace WELVORO.Api.Services;

/// <summary>
/// Factor-model risk analysis of research positions, caller-described holdings or a configured
/// account: the model's factor proxies and the positions' return histories are loaded through
/// <see cref="FactorRiskDataService"/> and <see cref="FactorRiskHoldingsDataService"/>, and the
/// library's <see cref="FactorRiskEngine"/> fits and reports the risk. Runs are read-only.
/// </summary>
public sealed class FactorRiskAnalysisService(
    FactorRiskDataService dataService,
    FactorRiskHoldingsDataService holdingsDataService)
{
    private const string ResearchMode = "research";
    private const string HoldingsMode = "holdings";
    private const string AccountMode = "account";

    private readonly FactorRiskEngine _engine = new();

    public async Task<FactorRiskAnalysisResponse> AnalyzeResearchAsync(FactorRiskResearchAnalysisRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        var model = request.Model ?? throw new ArgumentException("Factor risk research analysis requires a model.");
        var currency = RequireCurrency(request.ReportingCurrency);
        if (request.Capital <= 0m)
            throw new ArgumentException("Factor risk research capital must be greater than zero.");
        if (request.Assets is null || request.Assets.Count is < 1 or > 128)
            throw new ArgumentException("Factor risk research analysis requires 1 to 128 assets.");

        var catalog = dataService.GetCatalog();
        var positions = request.Assets
            .Select(position => (Position: position, Proxy: catalog.DefaultFactors.FirstOrDefault(proxy =>
                string.Equals(proxy.Id, position.AssetId, StringComparison.Ordinal)
                || string.Equals(proxy.Symbol, position.Symbol, StringComparison.OrdinalIgnoreCase))
                ?? throw new FactorRiskException(ErrorCodes.FactorDataNotFound,
                    "No factor-risk data source is known for research asset " + (position.AssetId ?? position.Symbol) + ".")))
            .ToList();
        var assetData = await dataService.LoadSeriesAsync(model, positions.Select(x => x.Proxy), ct).ConfigureAwait(false);
        var weights = positions.ToDictionary(x => x.Proxy.Id, x => x.Position.Weight, StringComparer.Ordinal);
        return await AnalyzeAsync(ResearchMode, "", model, currency, (double)request.Capital, assetData.Series, weights,
            request.Settings, request.Scenarios, new FactorRiskHoldingsDataResult { ReportingCurrency = currency }, ct).ConfigureAwait(false);
    }

    public async Task<FactorRiskAnalysisResponse> AnalyzeHoldingsAsync(FactorRiskHoldingsAnalysisRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        var model = request.Model ?? throw new ArgumentException("Factor risk holdings analysis requires a model.");
        var currency = RequireCurrency(request.ReportingCurrency);
        if (request.AccountKeys is null || request.AccountKeys.Count == 0)
            throw new ArgumentException("Factor risk holdings analysis requires at least one account.");
        var holdings = await holdingsDataService.LoadAsync(new FactorRiskHoldingsRequest(
            false, request.AccountKeys, "", "daily", null, request.HistoryOverrides ?? [], model,
            request.CurrencyConversions ?? []), ct).ConfigureAwait(false);
        return await AnalyzeHoldingsDataAsync(HoldingsMode, string.Join(",", request.AccountKeys), model, currency,
            request.PortfolioValueOverride, holdings, request.Settings, request.Scenarios, ct).ConfigureAwait(false);
    }

    public async Task<FactorRiskAnalysisResponse> AnalyzeAccountAsync(FactorRiskPortfolioAnalysisRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        var model = request.Model ?? throw new ArgumentException("Factor risk account analysis requires a model.");
        var currency = RequireCurrency(request.CurrencyCode);
        if (string.IsNullOrWhiteSpace(request.PortfolioId))
            throw new ArgumentException("Factor risk account analysis requires an account.");
        var holdings = await holdingsDataService.LoadAsync(new FactorRiskHoldingsRequest(
            false, [request.PortfolioId], "", "daily", null, [], model, []), ct).ConfigureAwait(false);
        return await AnalyzeHoldingsDataAsync(AccountMode, request.PortfolioId, model, currency, null, holdings,
            request.Settings, request.Scenarios, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Why a stored result may not steer an optimization, or null when it may: risk figures that
    /// are not finite, fewer aligned observations than the model's minimum, or a data source with
    /// fewer observations than it recommends.
    /// </summary>
    public static string? DescribeRiskResult(FactorRiskResult result, IReadOnlyList<FactorRiskDataCoverage> coverage)
    {
        if (!double.IsFinite(result.DailyVolatility) || !double.IsFinite(result.ValueAtRisk95))
            return "The factor risk result has risk figures that are not finite.";
        if (result.Observations < result.Settings.MinimumObservations)
            return $"The factor risk result has {result.Observations} observations, fewer than the model's minimum of {result.Settings.MinimumObservations}.";
        var thin = coverage.FirstOrDefault(source => source.ObservationCount < source.MinimumRecommended);
        return thin is null
            ? null
            : $"Factor data {thin.Provider}/{thin.Model} has {thin.ObservationCount} observations, fewer than the {thin.MinimumRecommended} it recommends.";
    }

    private async Task<FactorRiskAnalysisResponse> AnalyzeHoldingsDataAsync(string mode, string account,
        FactorRiskModelRequest model, string currency, decimal? portfolioValueOverride, FactorRiskHoldingsDataResult holdings,
        FactorRiskSettings? settings, List<FactorRiskScenario>? scenarios, CancellationToken ct)
    {
        var value = portfolioValueOverride ?? holdings.Nav
            ?? throw new FactorRiskException(ErrorCodes.DataMissing, "The account has no net asset value to weight its holdings.");
        if (value <= 0m)
            throw new ArgumentException("Factor risk portfolio value must be greater than zero.");
        var positions = holdings.Positions.Where(position => position.FactorProxy is not null && position.MarketValue is not null).ToList();
        if (positions.Count == 0)
            throw new FactorRiskException(ErrorCodes.DataMissing, "The holdings contain no position with a factor-risk data source.");

        var assetData = await dataService.LoadSeriesAsync(model, positions.Select(position => position.FactorProxy!)
            .DistinctBy(proxy => proxy.Id), ct).ConfigureAwait(false);
        var weights = positions
            .GroupBy(position => position.FactorProxy!.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => (double)(group.Sum(position => position.MarketValue!.Value) / value), StringComparer.Ordinal);
        return await AnalyzeAsync(mode, account, model, currency, (double)value, assetData.Series, weights, settings, scenarios,
            holdings, ct).ConfigureAwait(false);
    }

    private async Task<FactorRiskAnalysisResponse> AnalyzeAsync(string mode, string account, FactorRiskModelRequest model,
        string currency, double portfolioValue, IReadOnlyList<FactorRiskDataSeries> assetSeries,
        IReadOnlyDictionary<string, double> weights, FactorRiskSettings? settings, List<FactorRiskScenario>? scenarios,
        FactorRiskHoldingsDataResult holdings, CancellationToken ct)
    {
        var catalog = dataService.GetCatalog();
        var factorProxies = FactorRiskPresets.ResolveFactorProxies(model, catalog.Presets);
        var factorData = await dataService.LoadSeriesAsync(model, factorProxies, ct).ConfigureAwait(false);
        var missing = weights.Keys.Except(assetSeries.Select(series => series.Id), StringComparer.Ordinal).FirstOrDefault();
        if (missing is not null)
            throw new FactorRiskException(ErrorCodes.FactorDataNotFound, "No return history was found for asset " + missing + ".");

        var asOf = assetSeries.Concat(factorData.Series).Select(series => series.LastCloseDate).DefaultIfEmpty().Min();
        var input = new FactorRiskInput
        {
            AsOf = asOf,
            BaseCurrency = currency,
            PortfolioValue = portfolioValue,
            Settings = settings ?? catalog.DefaultSettings,
            Scenarios = scenarios ?? catalog.DefaultScenarios,
            Assets = assetSeries.Select(series => new FactorRiskAsset
            {
                Id = series.Id,
                Name = series.Name,
                Group = series.Group,
                Weight = weights[series.Id],
                Returns = series.Returns,
                Provenance = series.Provenance,
            }).ToList(),
            Factors = factorData.Series.Select(series => new FactorRiskFactor
            {
                Id = series.Id,
                Name = series.Name,
                Group = series.Group,
                Returns = series.Returns,
                Provenance = series.Provenance,
            }).ToList(),
        };
        var result = _engine.Calculate(input, ct);
        var coverage = holdings.Coverage.Concat(factorData.Coverage).ToList();
        return new FactorRiskAnalysisResponse(mode, account, "", "", RecommendedActionBias(result), result, coverage,
            factorProxies.ToList(), holdings, null, true)
        {
            Notes = DescribeRiskResult(result, coverage),
        };
    }

    /// <summary>
    /// "reduce" when the 95% one-day value at risk exceeds a tenth of the portfolio, "hold" when it
    /// exceeds a fortieth, otherwise "none".
    /// </summary>
    private static string RecommendedActionBias(FactorRiskResult result) =>
        result.ValueAtRisk95 > 0.10 ? "reduce" : result.ValueAtRisk95 > 0.025 ? "hold" : "none";

    private static string RequireCurrency(string? currency)
    {
        if (string.IsNullOrWhiteSpace(currency) || currency.Trim().Length != 3 || !currency.Trim().All(char.IsAsciiLetter))
            throw new ArgumentException("Reporting currency must be a three-letter code.");
        return currency.Trim().ToUpperInvariant();
    }
}
