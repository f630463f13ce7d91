using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.ChartHandlers;

/// <summary>
/// The portfolio optimization handlers (their routes stand only in hidden tables),
/// called with the services the API's start registers, on an empty data folder.
/// </summary>
public sealed class PortfolioOptimizationHandlerTests
{
    private static Task<IResult> Invoke(string name, params object?[] arguments) =>
        (Task<IResult>)typeof(ResultSerializer).Assembly.GetType("Program")!
            .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments)!;

    // Neither the running jobs nor the stored results know the id; the not-found message of
    // both reads stands in Localization.Messages.
    [Fact]
    public async Task An_unknown_portfolio_optimizations_status_and_result_stop_at_the_message_table()
    {
        await using var api = await ApiHost.StartAsync();
        var service = api.App.Services.GetRequiredService<PortfolioOptimizationService>();

        var status = await Assert.ThrowsAsync<NullReferenceException>(() => Invoke("GetPortfolioOptimizationStatusAsync",
            service, "missing-run", api.App.Services.GetRequiredService<PortfolioOptimizationResultSerializer>()));
        Assert.Contains("Localization.Messages", status.StackTrace);
        var result = await Assert.ThrowsAsync<NullReferenceException>(() => Invoke("GetPortfolioOptimizationResultAsync", service, "missing-run"));
        Assert.Contains("Localization.Messages", result.StackTrace);
    }
}
