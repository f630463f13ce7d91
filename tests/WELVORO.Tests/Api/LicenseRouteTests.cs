using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace WELVORO.Tests.Api;

public sealed class LicenseRouteTests
{
    /// <summary>The licence status route, mapped at the API's start, reports no valid licence for a new install.</summary>
    [Fact]
    public async Task License_status_from_the_start_is_not_valid_for_a_new_install()
    {
        await using var api = await ApiHost.StartAsync("--Licensing:Enabled=false");
        var status = await api.Http.GetFromJsonAsync<JsonElement>("/api/native/license/status");
        Assert.False(status.GetProperty("valid").GetBoolean());
        Assert.Equal("no_license", status.GetProperty("status").GetString());
    }
}
