/*
 * Runs the market data repair queue on a file database, with a clock the test controls. A repair
 * that reports success but fails verification is stored as Failed, and once enough time passes it
 * is claimed again. The static retry delay is checked for doubling, capping, and final statuses.
 */
using WELVORO.Api.Services;
using Xunit;

namespace WELVORO.Tests.MarketDataRisk;

/// <summary>A queued repair counts as done only when verify confirms it; an unverified success is stored as Failed and claimed again.</summary>
public sealed class MarketDataRepairServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("repair-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task UnverifiedSuccessIsRetriedAndVerifiedSuccessCompletes()
    {
        var now = new DateTime(2025, 1, 6, 12, 0, 0, DateTimeKind.Utc);
        var verifications = 0;
        // The error handler rethrows, so a background error is not swallowed. The clock reads the
        // local now, which lets the test move time forward.
        await using var service = new MarketDataRepairService(Path.Combine(_folder, "repair.db"), ex => throw ex, () => now);
        service.Enqueue(new MarketDataRepairRequest { ProviderId = "alpaca", Symbol = "SPY", HistoricalSymbol = "SPY", Resolution = "1m" });

        // The repair always reports success. The verifier returns false on its first call and true
        // on every later one.
        service.Start(
            (_, _) => Task.FromResult(new MarketDataRepairResult(MarketDataRepairStatus.Succeeded)),
            (_, _) => Task.FromResult(Interlocked.Increment(ref verifications) > 1));

        await WaitFor(() => service.GetRecentJobs().Single().Status == MarketDataRepairStatus.Failed);
        Assert.Equal(1, service.GetRecentJobs().Single().Attempts);

        // Moving the clock on two hours passes the first retry delay of 30 seconds, so the worker
        // claims the job again.
        now = now.AddHours(2);
        await WaitFor(() => service.GetRecentJobs().Single().Status == MarketDataRepairStatus.Succeeded);
        Assert.Equal(2, service.GetRecentJobs().Single().Attempts);
    }

    [Fact]
    public void RetryDelayDoublesUpToTheCapAndFinalStatusesWaitNothing()
    {
        // The delay is 30 seconds doubled for each earlier attempt: attempt 3 gives 30 × 2 × 2 =
        // 120 seconds.
        Assert.Equal(TimeSpan.FromSeconds(30), MarketDataRepairService.CalculateRetryDelay(1, MarketDataRepairStatus.Retrying));
        Assert.Equal(TimeSpan.FromSeconds(120), MarketDataRepairService.CalculateRetryDelay(3, MarketDataRepairStatus.Retrying));
        // Attempt 12 would give 30 × 2^11 = 61,440 seconds, so the one-hour cap applies.
        Assert.Equal(TimeSpan.FromHours(1), MarketDataRepairService.CalculateRetryDelay(12, MarketDataRepairStatus.Retrying));
        Assert.Equal(TimeSpan.Zero, MarketDataRepairService.CalculateRetryDelay(1, MarketDataRepairStatus.Succeeded));
    }

    private static async Task WaitFor(Func<bool> condition)
    {
        // Polls every 50 ms for up to 200 tries, about ten seconds, then checks the condition one
        // last time.
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }
}
