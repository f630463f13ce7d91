/*
 * Starts the real API host and takes BacktestService from its container to check its behaviour on
 * an empty data folder: listings, lookups of unknown ids and a start that fails partway. A second
 * class uses the fill-style settings store held by the same service to check saving, normalization
 * to the built-in table, and reading the saved table back for a new request.
 */
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Models;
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

        // A fresh host has an empty data folder, so the listing is empty.
        Assert.Empty(backtests.GetAllJobs());
        Assert.Null(backtests.GetJob("missing"));
        // Cancelling an unknown id returns false rather than throwing.
        Assert.False(backtests.CancelJob("missing"));
        // Record.ExceptionAsync captures the failure instead of failing the test, so the stack
        // trace can be inspected.
        var stop = await Record.ExceptionAsync(() =>
            backtests.StartBacktestAsync(new BacktestRequest([], start, start.AddDays(5), string.Empty) { Algorithm = "MovingAverageCrossover" }));
        Assert.Contains("Localization.StringTable", stop!.StackTrace);
        // The failed start leaves no job registered.
        Assert.Empty(backtests.GetAllJobs());
    }
}

public sealed class FillStyleSettingsTests
{
    [Fact]
    public async Task The_saved_table_is_normalized_and_read_back_by_a_new_request_and_an_unknown_class_is_refused_whole()
    {
        await using var api = await ApiHost.StartAsync();
        var store = api.App.Services.GetRequiredService<BacktestService>().FillStyleSettings;
        var account = new BacktestExecutionAccountRequest(null!, null!, null!, null!, 0m, null!, null!, false, null, null!, false, null!, null!) { Id = "main" };

        // Only Forex is saved, yet the result holds a full table; the count check below compares
        // it with FillStyleDefaults.BuiltInTable.
        var saved = await store.SaveAsync(new BacktestFillStyleSettingsDto { Defaults = new() { ["Forex"] = "Standard" } }, default);
        // The unknown class "Nothing" refuses the whole save. The single error shows that the
        // Forex value "CTrader" raises no error of its own.
        var refused = await Assert.ThrowsAsync<FillStyleDefaultsValidationException>(() =>
            store.SaveAsync(new BacktestFillStyleSettingsDto { Defaults = new() { ["Forex"] = "CTrader", ["Nothing"] = "Standard" } }, default));

        Assert.Equal("Standard", saved.Defaults!["Forex"]);
        Assert.Equal(FillStyleDefaults.BuiltInTable.Count, saved.Defaults.Count);
        Assert.Single(refused.Errors);
        // A successful save leaves the settings file on disk.
        Assert.True(File.Exists(store.FilePath));
        // With no table in the request, For copies the saved store defaults.
        Assert.Equal("Standard", FillStyleDefaultsCopy.For(null, [account], store)!["Forex"]);
        // A request that already carries its own table gets null back instead of a copy.
        Assert.Null(FillStyleDefaultsCopy.For(new() { ["Forex"] = "CTrader" }, [account], store));
    }
}
