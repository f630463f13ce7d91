/*
 * Builds the screener column catalog without plugins and checks its quote fields and indicators.
 * It also checks the fixed column spec chosen for an indicator key by the stem the key contains.
 */
using WELVORO.Api.Services.Screener;
using WELVORO.Screener.Models;
using Xunit;

namespace WELVORO.Tests.ManualScreener;

public class ScreenerColumnCatalogTests
{
    [Fact]
    public void WithoutPluginsTheCatalogHoldsOneEntryAQuoteFieldAndNoIndicators()
    {
        var catalog = ScreenerColumnCatalog.Build(null);

        // The quote fields follow the enum's own order, one entry per value, and each label is the
        // enum member's name.
        Assert.Equal(Enum.GetValues<ScreenerQuoteField>(), catalog.QuoteFields.Select(entry => entry.Field));
        Assert.Equal(nameof(ScreenerQuoteField.Close), catalog.QuoteFields.Single(entry => entry.Field == ScreenerQuoteField.Close).Label);
        Assert.Empty(catalog.Indicators);
    }

    [Fact]
    public void AnIndicatorKeyTakesTheFixedRangeOfTheFirstStemItHolds()
    {
        // "stkst" stands before "stk", which it contains; the key is matched in lower case.
        var spec = ScreenerColumnCatalog.BuildColumnSpec("STKST_fast", "secondary", false);

        Assert.Equal(new ColumnSpec(1, true, -100, 0, false), spec);
    }
}
