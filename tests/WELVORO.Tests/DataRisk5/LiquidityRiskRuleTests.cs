/*
 * Checks ValidateResearchRequest on requests built from one-line asset definitions, and
 * ComputeDailyReturns on a short close series with a gap. Request fixes every argument except the
 * assets, so each case changes one field with a with expression and expects either a pass or a
 * specific exception type.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Risk;
using Xunit;

namespace WELVORO.Tests.DataRisk5;

/// <summary>
/// The liquidity research request's rules (currency, value, asset keys, multipliers) and the
/// factor data's daily returns over expected trading days.
/// </summary>
public sealed class LiquidityRiskRuleTests
{
    private static readonly DateTime AsOf = new(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Only the id, asset class and contract multiplier vary between assets; the rest of the
    /// definition is fixed, with USD as its currency.
    /// </summary>
    private static LiquidityRiskResearchAsset Asset(string id, string assetClass = "equity", decimal? multiplier = null) =>
        new(new FactorRiskProxyDefinition(id, id, "", "", "", id.ToUpperInvariant(), "massive", "", assetClass, "", "USD", null, "", ""), 1d, null, null, null)
        {
            ContractMultiplier = multiplier,
        };

    private static LiquidityRiskResearchRequest Request(params LiquidityRiskResearchAsset[] assets) =>
        new(AsOf, 20, "1d", 1_000_000m, [.. assets], new LiquidityRiskSettings());

    [Fact]
    public void A_research_request_needs_a_currency_code_a_positive_value_and_unique_assets()
    {
        LiquidityRiskAnalysisService.ValidateResearchRequest(Request(Asset("spy")));
        // A three-character code containing a digit is still refused, so the currency check is
        // more than a length test.
        Assert.Throws<ArgumentException>(() => LiquidityRiskAnalysisService.ValidateResearchRequest(Request(Asset("spy")) with { ReportingCurrency = "US1" }));
        Assert.Throws<ArgumentException>(() => LiquidityRiskAnalysisService.ValidateResearchRequest(Request(Asset("spy")) with { AccountEquity = 0m }));
        // An empty asset list is refused, and so is the same asset key given twice.
        Assert.Throws<ArgumentException>(() => LiquidityRiskAnalysisService.ValidateResearchRequest(Request()));
        Assert.Throws<ArgumentException>(() => LiquidityRiskAnalysisService.ValidateResearchRequest(Request(Asset("spy"), Asset("spy"))));
        // A zero participation rate in the fallback settings fails with LiquidityRiskException
        // rather than ArgumentException.
        Assert.Throws<LiquidityRiskException>(() => LiquidityRiskAnalysisService.ValidateResearchRequest(
            Request(Asset("spy")) with { FallbackSettings = new LiquidityRiskSettings { ParticipationRate = 0d } }));
    }

    [Fact]
    public void Currency_and_crypto_pairs_take_no_contract_multiplier_but_one()
    {
        LiquidityRiskAnalysisService.ValidateResearchRequest(Request(Asset("btc", "crypto", 1m)));
        LiquidityRiskAnalysisService.ValidateResearchRequest(Request(Asset("es", "futures", 50m)));
        // Futures may carry a multiplier such as 50 and crypto passes with exactly 1, but forex
        // with 100 is refused.
        Assert.Throws<ArgumentException>(() => LiquidityRiskAnalysisService.ValidateResearchRequest(Request(Asset("eurusd", "forex", 100m))));
    }

    [Fact]
    public void A_return_spans_two_closes_unless_an_expected_trading_day_lies_between()
    {
        var monday = new DateOnly(2024, 1, 1);
        var closes = new SortedDictionary<DateOnly, decimal> { [monday] = 100m, [monday.AddDays(1)] = 103m, [monday.AddDays(3)] = 100m, [monday.AddDays(4)] = 102m };
        var tradingDays = Enumerable.Range(0, 5).Select(monday.AddDays).ToHashSet();

        // The closes are 100 on day 0, 103 on day 1, 100 on day 3 and 102 on day 4, with days 0–4
        // all expected. Day 1 gives 103 / 100 - 1 = 0.03. Day 3 gives no return because expected
        // day 2 has no close, which is counted once in missing. Day 4 gives 102 / 100 - 1 against
        // day 3.
        var returns = FactorRiskDataService.ComputeDailyReturns(closes, tradingDays, out var missing);

        Assert.Equal(1, missing);
        Assert.Equal([monday.AddDays(1), monday.AddDays(4)], returns.Select(r => r.Date));
        Assert.Equal(0.03, returns[0].Return, 12);
        Assert.Equal(monday.AddDays(3), returns[1].PreviousDate);
    }
}
