using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.BacktestApi;

public sealed class BacktestServiceTests
{
    [Fact]
    public async Task The_registered_service_lists_no_jobs_on_an_empty_data_folder_knows_no_missing_id_and_a_start_stops_at_the_licence_check_string_table()
    {
        await using var api = await ApiHost.StartAsync();
        var backtests = api.App.Services.GetRequiredService<BacktestService>();
        var start = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        Assert.Empty(backtests.GetAllJobs());
        Assert.Null(backtests.GetJob("missing"));
        Assert.False(backtests.CancelJob("missing"));
        var stop = await Record.ExceptionAsync(() =>
            backtests.StartBacktestAsync(new BacktestRequest([], start, start.AddDays(5), string.Empty) { Algorithm = "MovingAverageCrossover" }));
        Assert.Contains("Localization.StringTable", stop!.StackTrace);
        Assert.Empty(backtests.GetAllJobs());
    }
}
