/*
 * Uses a started API on an empty data folder to check what the result services report for unknown
 * jobs. It also checks that resolving RemoteJobTracker, WorkerTelemetryService and
 * JobHistoryCatalogService throws, with the asserted type names in each stack trace. The second
 * test builds damaged SQLite result stores and chart-settings files in one job folder and checks
 * how ResultSerializer reads or rejects each one. Each step rewrites the same paths in turn.
 */
using System.Net;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Engine.ResultsDatabase;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.Backtest5;

public sealed class ResultJobsTests
{
    [Fact]
    public async Task The_started_api_knows_no_missing_walk_forward_or_stored_job_on_an_empty_data_folder_and_the_remote_tracker_and_telemetry_stop_at_string_tables()
    {
        await using var api = await ApiHost.StartAsync();
        var services = api.App.Services;

        var walkForward = await api.Http.GetAsync("/api/walk-forward/missing/result");
        // Record.Exception captures the resolution error instead of failing the test, and the
        // asserts below read its stack trace.
        var tracker = Record.Exception(() => services.GetRequiredService<RemoteJobTracker>());
        var telemetry = Record.Exception(() => services.GetRequiredService<WorkerTelemetryService>());
        var results = services.GetRequiredService<ResultSerializer>();

        Assert.Equal(HttpStatusCode.NotFound, walkForward.StatusCode);
        // The 404 body names the requested id.
        Assert.Contains("missing", await walkForward.Content.ReadAsStringAsync());
        Assert.Contains("Localization.Messages", tracker!.StackTrace);
        Assert.Contains("ProviderCatalog", telemetry!.StackTrace);
        // The trade-marker route's artifact check resolves the catalog over the tracker, so it stops there too.
        var markers = await api.Http.GetAsync("/api/backtests/b1/trade-markers?runId=EURUSD&fromUtc=2024-01-01T00:00:00Z&toUtc=2024-01-02T00:00:00Z");
        // This route answers 500, not 404.
        Assert.Equal(HttpStatusCode.InternalServerError, markers.StatusCode);
        Assert.Contains("Localization.Messages", Record.Exception(() => services.GetRequiredService<JobHistoryCatalogService>())!.StackTrace);
        // With no job folder, every loader returns null instead of throwing.
        Assert.Null(await results.LoadHistoryAsync("missing"));
        Assert.Null(await results.LoadResultHeaderAsync("missing"));
        Assert.Null(await results.LoadChartSettingsAsync("missing"));
        Assert.Null(await results.LoadTradeMarkersAsync("missing", "EURUSD", DateTime.UtcNow.AddDays(-1), DateTime.UtcNow, 10));
    }

    [Fact]
    public async Task A_stored_result_is_read_only_when_complete_and_its_ids_limits_and_chart_settings_are_checked()
    {
        await using var api = await ApiHost.StartAsync();
        var results = api.App.Services.GetRequiredService<ResultSerializer>();
        var folder = results.GetJobFolder("job1");
        Directory.CreateDirectory(folder);
        var database = Path.Combine(folder, ResultsDatabaseLayout.ResultDatabaseFileName);

        // An id of .. would point outside the results root, so it is refused.
        Assert.Throws<ArgumentException>(() => results.GetJobFolder(".."));
        // A marker limit of 0 is out of range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => results.LoadTradeMarkersAsync("job1", "EURUSD", DateTime.UtcNow, DateTime.UtcNow, 0));

        // A store cut off before its result header is discarded, and the job reads as having none.
        Execute(database, "CREATE TABLE result (data BLOB NOT NULL);");
        Assert.Null(await results.LoadResultHeaderAsync("job1"));
        Assert.False(File.Exists(database));

        // A store with its header but no completion marker is damaged, not absent.
        Execute(database, "CREATE TABLE result (data BLOB NOT NULL); INSERT INTO result VALUES (x'00');");
        await Assert.ThrowsAsync<InvalidDataException>(() => results.LoadResultHeaderAsync("job1"));

        // The settings file name is the layout constant with .json appended.
        var settings = Path.Combine(folder, ResultsDatabaseLayout.ChartSettingsFileName + ".json");
        File.WriteAllText(settings, """{"chartType":"HeikinAshi"}""");
        Assert.Equal(PriceChartType.HeikinAshi, (await results.LoadChartSettingsAsync("job1"))!.Value.ChartType);
        // Renko is refused, so only some chart types are accepted here.
        File.WriteAllText(settings, """{"chartType":"Renko"}""");
        await Assert.ThrowsAsync<InvalidDataException>(() => results.LoadChartSettingsAsync("job1"));
        // A numeric string is refused as well, so enum numbers are not accepted in place of names.
        File.WriteAllText(settings, """{"chartType":"2"}""");
        await Assert.ThrowsAsync<InvalidDataException>(() => results.LoadChartSettingsAsync("job1"));
    }

    private static void Execute(string database, string sql)
    {
        // With pooling off, disposing the connection closes the file, so the loader can delete or
        // reopen it afterwards.
        using var connection = new SqliteConnection($"Data Source={database};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
