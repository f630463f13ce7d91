using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;
using Hosting = WELVORO.Api.Program;

namespace WELVORO.Tests.LiveOut;

/// <summary>The portfolio-session start handler (Program.Portfolio.cs) over the services the API's start registers.</summary>
[Collection(ProcessEnvironmentCollection.Name)]
public sealed class PortfolioSessionStartTests
{
    /// <summary>
    /// While execution is forwarded to a worker the start is refused before the service is asked;
    /// a start in this process reads LiveTradingService, whose type initializer reads the hidden
    /// table Localization.Messages.
    /// </summary>
    [Fact]
    public async Task A_forwarded_start_is_refused_and_a_local_one_stops_at_the_live_services_table()
    {
        await using var api = await ApiHost.StartAsync("--Api:ForwardLocalExecutionToWorker=true", "--Api:LocalExecutionWorkerName=desk");
        var gate = api.App.Services.GetRequiredService<IProfessionalTierGate>();
        var request = new LivePortfolioStartRequest { Name = "majors" };

        var refused = await Hosting.StartPortfolioSessionAsync(request, api.App.Services.GetRequiredService<LocalExecutionWorkerRouter>(), gate, default);

        Assert.Equal(StatusCodes.Status400BadRequest, (refused as IStatusCodeHttpResult)?.StatusCode);
        await Assert.ThrowsAsync<TypeInitializationException>(() => Hosting.StartPortfolioSessionAsync(request, gate, default));
    }
}
