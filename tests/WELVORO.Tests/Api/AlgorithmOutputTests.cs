/*
 * Tests reading algorithm output over HTTP: lines appended for two jobs are paged as JSON by count
 * and as plain text filtered by level, and a page size of zero is refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Xunit;

namespace WELVORO.Tests.Api;

public sealed class AlgorithmOutputTests
{
    [Fact]
    public async Task Output_pages_a_jobs_lines_by_cursor_and_refuses_a_page_of_nothing()
    {
        await using var api = await ApiHost.StartAsync();
        var output = api.App.Services.GetRequiredService<WebSocketHandler>().AlgorithmOutput;
        output.Append("job-1", new AlgoOutputWsMessage { Message = "first", Level = "info" });
        output.Append("job-2", new AlgoOutputWsMessage { Message = "other job", Level = "info" });
        output.Append("job-1", new AlgoOutputWsMessage { Message = "second", Level = "warn" });

        // take=1 returns job-1's oldest line, and hasMore is true because "second" remains.
        var page = await api.Http.GetFromJsonAsync<JsonElement>("/api/algorithms/job-1/output?take=1");
        Assert.Equal("first", page.GetProperty("entries")[0].GetProperty("message").GetString());
        Assert.True(page.GetProperty("hasMore").GetBoolean());

        // The plain-text form carries the cursor in its headers; only the job's warn line is left.
        using var text = await api.Http.GetAsync("/api/output/algorithm/job-1?levels=warn");
        Assert.Contains("warn second", await text.Content.ReadAsStringAsync());
        Assert.Equal("3", text.Headers.GetValues("X-WELVORO-Output-Next-After-Sequence").Single());

        using var refused = await api.Http.GetAsync("/api/algorithms/job-1/output?take=0");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }
}
