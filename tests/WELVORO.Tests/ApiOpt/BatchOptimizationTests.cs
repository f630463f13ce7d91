using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.ApiOpt;

public sealed class BatchOptimizationTests
{
    /// <summary>The start registers the batch service; building it opens the remote job database, whose staging name stands in Localization.Messages, where the run stops.</summary>
    [Fact]
    public async Task BatchServiceFromTheStartStopsAtTheRemoteJobDatabase()
    {
        await using var host = await ApiHost.StartAsync();
        var error = Assert.ThrowsAny<Exception>(() => host.App.Services.GetRequiredService<BatchOptimizationService>());
        Assert.Contains("RemoteJobDatabase", error.StackTrace);
    }

    /// <summary>Stealing skips requests of rejected worker slots and puts them back ahead of the rest.</summary>
    [Fact]
    public void StealingTakesTheFirstEligibleRequestAndKeepsTheOrder()
    {
        var queue = new ConcurrentQueue<OptimizationRequest>([
            new() { Algorithm = "R1", RunOn = "w1" }, new() { Algorithm = "R2", RunOn = "w1" },
            new() { Algorithm = "X", RunOn = "w2" }, new() { Algorithm = "Y", RunOn = "w1" }]);
        var rejected = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "w1" };

        Assert.True(BatchOptimizationService.TryDequeueEligible(queue, rejected, stealing: true, out var taken));
        Assert.Equal("X", taken.Algorithm);
        Assert.Equal(["R1", "R2", "Y"], queue.Select(request => request.Algorithm));
        Assert.False(BatchOptimizationService.TryDequeueEligible(queue, rejected, stealing: true, out _));
        Assert.Equal(["R1", "R2", "Y"], queue.Select(request => request.Algorithm));
    }
}
