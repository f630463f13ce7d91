/*
 * Checks two request rules that run before any backtest: PriceChartProjector.FromParameters turns
 * a parameter dictionary into chart settings, and BacktestRequestNormalizer.ValidateAndNormalize
 * checks a whole request and fills the fields derived from it. Every input is built inline and
 * only the outcome is compared, so no host or data folder is involved.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Xunit;

namespace WELVORO.Tests.BacktestApi;

public sealed class BacktestRequestRuleTests
{
    [Fact]
    public void A_chart_type_that_is_no_name_or_a_brick_without_Renko_is_refused_and_Renko_keeps_its_brick()
    {
        // A chart type given as the string "2" is refused, so a numeric spelling is not taken as a
        // type.
        Assert.Throws<ArgumentException>(() => PriceChartProjector.FromParameters(new Dictionary<string, object> { [PriceChartProjector.ChartTypeParameter] = "2" }));
        // A brick size with no chart type beside it is refused as well.
        Assert.Throws<ArgumentException>(() => PriceChartProjector.FromParameters(new Dictionary<string, object> { [PriceChartProjector.RenkoBrickSizeParameter] = 1.5m }));
        // Renko named without a brick size is refused.
        Assert.Throws<ArgumentException>(() => PriceChartProjector.FromParameters(new Dictionary<string, object> { [PriceChartProjector.ChartTypeParameter] = "Renko" }));

        // The key is a lowercase literal, the value is lowercase and the brick size is a double;
        // the assertion below checks that all three are accepted.
        var renko = PriceChartProjector.FromParameters(new Dictionary<string, object>
        {
            ["welvoropricecharttype"] = "renko",
            [PriceChartProjector.RenkoBrickSizeParameter] = 0.25d
        });

        // The double 0.25 must come back as the decimal 0.25m for record equality to hold.
        Assert.Equal(new PriceChartSettings(PriceChartType.Renko, 0.25m), renko);
    }

    [Fact]
    public void Validation_reports_every_problem_a_line_and_fills_the_primary_instrument_and_reporting_currency()
    {
        // Every positional argument is null or zero; only the Id and account currency set in the
        // initializer matter to the assertions.
        var account = new BacktestExecutionAccountRequest(null!, null!, null!, null!, 0m, null!, null!, false, null, null!, false, null!, null!)
        {
            Id = "main", AccountCurrency = "EUR"
        };
        // Local factory for an equity instrument where only the id, symbol and account vary; the
        // long positional list fixes every other field.
        BacktestInstrumentRequest Instrument(string id, string? symbol, string accountId) =>
            new(symbol, null, null, "Equity", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                false, false, false, 1m, 1m, null, null, null, 0m, 0m, null, null, 0m, null, 0m, 0m, 0m, false, false, null, null, 0m,
                null, null, null, 1m, null, null, null, null) { Id = id, ExecutionAccountId = accountId };
        var start = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // This request holds several faults at once: a blank symbol, a repeated id "a", an account
        // id missing from the account list, and an empty date range.
        var refused = Assert.Throws<ArgumentException>(() => BacktestRequestNormalizer.ValidateAndNormalize(
            new BacktestRequest([Instrument("a", null, "main"), Instrument("a", "SPY", "other")], start, start, string.Empty, ExecutionAccounts: [account])));
        var normalized = BacktestRequestNormalizer.ValidateAndNormalize(
            new BacktestRequest([Instrument("spy", "SPY", "main"), Instrument("qqq", "QQQ", "main")], start, start.AddDays(30), string.Empty, ExecutionAccounts: [account]));

        // Splitting on Environment.NewLine counts one line per reported problem, so the four
        // faults must give exactly four lines.
        Assert.Equal(4, refused.Message.Split(Environment.NewLine).Length);
        // No primary instrument is named, so the first one, "spy", is taken, and the reporting
        // currency comes from the account's EUR.
        Assert.Equal(("spy", "EUR"), (normalized.PrimaryInstrumentId, normalized.PortfolioReportingCurrency));
    }
}
