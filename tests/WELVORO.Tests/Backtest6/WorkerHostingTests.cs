using WELVORO.Tests.Api;
using Xunit;
using Hosting = WELVORO.Api.Program;

namespace WELVORO.Tests.Backtest6;

/// <summary>The worker-hosting session handlers over the live service the API's start registers.</summary>
[Collection(ProcessEnvironmentCollection.Name)]
public sealed class WorkerHostingTests
{
    /// <summary>The handlers read the live service, whose type initializer reads the hidden table Localization.Messages.</summary>
    [Fact]
    public async Task Session_handlers_stop_at_the_live_services_table_through_the_start()
    {
        await using var host = await ApiHost.StartAsync();

        await Assert.ThrowsAsync<TypeInitializationException>(() => Hosting.StopLiveSessionAsync("missing"));
    }
}
