using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace WELVORO.Tests.Api;

public sealed class DataOpsTests
{
    // The Data Library's header route keeps every path inside the data folder and refuses a gap
    // threshold that is not positive; a path inside the folder goes on to the hidden provider table.
    [Fact]
    public async Task Header_refuses_a_path_outside_the_data_folder_and_a_gap_that_is_not_positive()
    {
        await using var api = await ApiHost.StartAsync();

        using var outside = await api.Http.GetAsync("/api/data/header?path=../outside.ammb");
        Assert.Equal(HttpStatusCode.BadRequest, outside.StatusCode);
        Assert.Equal("invalid_path", (await outside.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errorCode").GetString());

        using var gap = await api.Http.GetAsync("/api/data/header?path=Stocks/x.ammb&gapMinutes=0");
        Assert.Equal(HttpStatusCode.BadRequest, gap.StatusCode);
        Assert.Equal("invalid_gap", (await gap.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errorCode").GetString());
    }
}
