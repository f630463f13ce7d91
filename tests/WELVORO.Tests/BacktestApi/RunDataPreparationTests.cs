/*
 * Resolves IRunDataPreparation from a running host and drives PrepareAsync for one instrument over
 * a three-day window, collecting each status update through the callback. The run fails, and the
 * test checks only that the registered implementation is RunDataPreparationService and where in
 * the call chain it stopped.
 */
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.BacktestApi;

public sealed class RunDataPreparationTests
{
    [Fact]
    public async Task The_registered_preparation_measures_an_instrument_on_an_empty_data_folder_and_stops_at_the_provider_table()
    {
        await using var api = await ApiHost.StartAsync();
        var preparation = api.App.Services.GetRequiredService<IRunDataPreparation>();
        var start = new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc);
        // A single equity with id "spy" on the "alpaca" feed, the same feed the request names.
        var instrument = new BacktestInstrumentRequest(
            "SPY", null, null, "Equity", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
            false, false, false, 1m, 1m, null, null, null, 0.01m, 0.01m, null, null, 0.01m, null, 0.01m, 0m, 1m, false, false,
            null, null, 2, null, null, null, 1m, null, null, null, null) { Id = "spy", DataFeedId = "alpaca" };
        var statuses = new List<RunDataPreparationStatusDto>();

        // The callback appends each status and returns an already completed task, so preparation
        // never waits on it.
        var stop = await Record.ExceptionAsync(() => preparation.PrepareAsync(
            new RunDataPreparationRequest("alpaca", string.Empty, [instrument], start, 0, start.AddDays(3), []),
            status => { statuses.Add(status); return Task.CompletedTask; },
            CancellationToken.None));

        Assert.IsType<RunDataPreparationService>(preparation);
        Assert.Contains("Resources.ProviderCatalog", stop!.StackTrace);
    }
}
