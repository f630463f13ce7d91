/*
 * Calls the workspace-chart and chart-drawing handlers directly, with stores over a temporary
 * folder. A second store is then built on the same folder to show that saved state is read back
 * from disk. IResult values are unwrapped through the status-code and value interfaces, so the
 * statuses and records under test come straight from the handlers. Each test deletes its folder
 * last, which happens only when all its asserts pass.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Endpoints;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using Xunit;

namespace WELVORO.Tests.ApiWorker;

/// <summary>
/// The save and delete handlers of workspace charts and chart drawings over their stores (the first
/// commit names no route for them, so they are called as the handlers they are).
/// </summary>
public class ChartSyncStoreTests
{
    /// <summary>
    /// One notifier with a null logger is shared by every call in both tests.
    /// </summary>
    private static readonly WebSocketHandler Notifier = new(NullLogger<WebSocketHandler>.Instance);

    /// <summary>
    /// All three platform folders point at the same path, so the store uses the test folder on any
    /// OS.
    /// </summary>
    private static WelvoroConfiguration Configuration(string data) =>
        new() { DataFolderLinux = data, DataFolderWindows = data, DataFolderMac = data };

    /// <summary>
    /// A result that reports no status code is read as 200.
    /// </summary>
    private static int Status(IResult result) => ((IStatusCodeHttpResult)result).StatusCode ?? 200;

    private static T Value<T>(IResult result) => (T)((IValueHttpResult)result).Value!;

    [Fact]
    public async Task WorkspaceChartsSaveKeepsVersionForSameLayoutAndDeleteChecksIt()
    {
        var data = Directory.CreateTempSubdirectory("apiworker-charts").FullName;
        var store = new WorkspaceChartsStore(Configuration(data), NullLogger<WorkspaceChartsStore>.Instance);
        var request = new WorkspaceChartsPutRequest { Source = "desktop", Charts = [JsonDocument.Parse("""{"symbol":"EURUSD","indicators":["sma(20)"]}""").RootElement] };

        var first = Value<WorkspaceChartsRecord>(await WorkspaceChartsEndpoints.HandlePutAsync("main", request, store, Notifier, default));
        var again = Value<WorkspaceChartsRecord>(await WorkspaceChartsEndpoints.HandlePutAsync("main", request, store, Notifier, default));
        // Saving an identical layout twice keeps the same version.
        Assert.Equal(first.Version, again.Version);

        // The layout survives a restart; a bad id, a stale version and a second delete are refused.
        var reloaded = new WorkspaceChartsStore(Configuration(data), NullLogger<WorkspaceChartsStore>.Instance);
        // An id with a path segment such as ../x is refused with 400.
        Assert.Equal(400, Status(await WorkspaceChartsEndpoints.HandlePutAsync("../x", request, reloaded, Notifier, default)));
        // A version that does not match the stored one is refused with 400.
        Assert.Equal(400, Status(await WorkspaceChartsEndpoints.HandleDeleteAsync("main", "stale", reloaded, Notifier, default)));
        Assert.Equal(204, Status(await WorkspaceChartsEndpoints.HandleDeleteAsync("main", first.Version, reloaded, Notifier, default)));
        // The layout was already deleted, so a delete with no version finds nothing and returns
        // 404.
        Assert.Equal(404, Status(await WorkspaceChartsEndpoints.HandleDeleteAsync("main", null, reloaded, Notifier, default)));
        Directory.Delete(data, true);
    }

    [Fact]
    public async Task ChartDrawingsKeepTheLatestChangeAndLeaveATombstone()
    {
        var data = Directory.CreateTempSubdirectory("apiworker-drawings").FullName;
        var store = new ChartDrawingSyncStore(Configuration(data), NullLogger<ChartDrawingSyncStore>.Instance);
        var at = DateTimeOffset.UtcNow.AddHours(-1);
        // The double-dollar raw string keeps single braces as JSON text while {{price}} inserts
        // the price.
        ChartDrawingPutRequest Line(double price, DateTimeOffset when) =>
            new() { Scope = "EURUSD-1m", Drawing = JsonDocument.Parse($$"""{"kind":"hline","price":{{price}}}""").RootElement, UpdatedAtUtc = when };

        await ChartDrawingSyncEndpoints.PutAsync("d1", Line(1.1, at), store, default, Notifier);
        // This put is timestamped a minute earlier than the stored one, so the stored price 1.1
        // wins and comes back.
        var older = Value<ChartDrawingRecord>(await ChartDrawingSyncEndpoints.PutAsync("d1", Line(1.2, at.AddMinutes(-1)), store, default, Notifier));
        Assert.Equal(1.1, older.Drawing!.Value.GetProperty("price").GetDouble());

        // A delete older than the stored change leaves it; a newer one leaves a tombstone that a
        // later restart still knows.
        Assert.False(Value<ChartDrawingRecord>(await ChartDrawingSyncEndpoints.DeleteAsync("d1", at.AddMinutes(-2), null, store, default, Notifier)).Deleted);
        Assert.True(Value<ChartDrawingRecord>(await ChartDrawingSyncEndpoints.DeleteAsync("d1", at.AddMinutes(1), "EURUSD-1m", store, default, Notifier)).Deleted);
        var reloaded = new ChartDrawingSyncStore(Configuration(data), NullLogger<ChartDrawingSyncStore>.Instance);
        // After the reload, a put at the original time is older than the tombstone at one minute
        // later, so the record still reads deleted.
        var stale = Value<ChartDrawingRecord>(await ChartDrawingSyncEndpoints.PutAsync("d1", Line(1.3, at), reloaded, default, Notifier));
        Assert.True(stale.Deleted);
        Directory.Delete(data, true);
    }
}
