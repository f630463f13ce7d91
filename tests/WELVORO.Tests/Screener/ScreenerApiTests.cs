/*
 * Checks the screener session routes against a session opened directly through ScreenerManager,
 * covering listing, config replacement, view-state sorting and removal. The config has a single
 * quote column, close, so any criterion or sort key that names another column shows how the routes
 * validate against the config.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Services.Screener;
using WELVORO.Screener.Models;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.Screener;

public class ScreenerApiTests
{
    /// <summary>
    /// Builds a clause that holds when the column's live value is greater than the constant level.
    /// </summary>
    private static CriteriaClause Above(string columnId, double level) => new()
    {
        Left = new CriteriaOperand { Kind = CriteriaOperandKinds.LiveField, ColumnId = columnId },
        Comparator = ScreenerComparator.GreaterThan,
        Right = new CriteriaOperand { Kind = CriteriaOperandKinds.Constant, Constant = level },
    };

    /// <summary>
    /// One column, one row and two criteria on close, sorted by close descending; the test derives
    /// its variants from it with a with expression.
    /// </summary>
    private static readonly ScreenerConfig Config = new()
    {
        Name = "two criteria",
        Columns = [new ScreenerColumnSpec { Id = "close", Kind = ScreenerColumnKind.Quote, QuoteField = ScreenerQuoteField.Close, Title = "Close" }],
        Rows = [new ScreenerRowSpec { RowId = "AAPL", Symbol = "AAPL", Market = "USA", Timeframe = "" }],
        Criteria = new ScreenerCriteria { Clauses = [Above("close", 100), Above("close", 50)] },
        Sort = new ScreenerSortSpec { ColumnId = "close", Direction = ScreenerSortDirection.Descending },
    };

    [Fact]
    public async Task SessionRoutesListReconfigureAndRemoveASessionFromTheApisStart()
    {
        await using var api = await ApiHost.StartAsync();
        // The session is opened as the create route (POST /api/config/screeners, not mapped) opens it.
        var id = api.App.Services.GetRequiredService<ScreenerManager>().CreateSession(Config);

        var sessions = await api.Http.GetFromJsonAsync<List<ScreenerSessionSummary>>("/api/screener/sessions");
        Assert.Equal([id], sessions!.Select(session => session.SessionId));

        // Only the criteria change, to a column the config lacks, and the whole replacement is
        // refused with 400 and an error that names rsi.
        var unknownColumn = Config with { Criteria = new ScreenerCriteria { Clauses = [Above("rsi", 70)] } };
        var refused = await api.Http.PutAsJsonAsync($"/api/screener/sessions/{id}/config", unknownColumn);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("Criterion references unknown column 'rsi'.", (await refused.Content.ReadFromJsonAsync<ErrorResponse>())!.Error);

        // A sort on volume is refused, while a sort on symbol ascending is accepted even though
        // symbol is not among the config's columns.
        var badSort = await api.Http.PutAsJsonAsync($"/api/screener/sessions/{id}/view-state",
            new ScreenerViewRequest(SortKeys: [new ScreenerSortKeyRequest { ColumnId = "volume" }]));
        Assert.Equal(HttpStatusCode.BadRequest, badSort.StatusCode);
        var view = await api.Http.PutAsJsonAsync($"/api/screener/sessions/{id}/view-state",
            new ScreenerViewRequest(SortKeys: [new ScreenerSortKeyRequest { ColumnId = "symbol", Direction = "asc" }]));
        Assert.Equal(HttpStatusCode.OK, view.StatusCode);

        // After deletion, the session's config route answers 404.
        Assert.Equal(HttpStatusCode.OK, (await api.Http.DeleteAsync($"/api/screener/sessions/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Http.GetAsync($"/api/screener/sessions/{id}/config")).StatusCode);
    }
}
