/*
 * Checks three rules the optimization code keeps without running an optimization. The CPU capacity
 * governor hands out units first come, first served. It clamps a request larger than its capacity
 * and drops a cancelled waiter from its queue. The parameter filter decides which names are
 * execution-cost settings and which sizing or cost ranges a request may not optimize.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Xunit;

namespace WELVORO.Tests.OptimizationApi;

public class OptimizationRuleTests
{
    [Fact]
    public async Task CpuGovernorClampsOversizedRequestsAndServesWaitersInOrder()
    {
        // Capacity 4: the first lease takes all 4, then 3 are held, leaving 1 free while the
        // 2-unit and 1-unit requests queue behind each other.
        var governor = new OptimizationCpuCapacityGovernor(4);
        // A request for more than the capacity takes the whole capacity rather than waiting forever.
        using (await governor.AcquireAsync(12))
            Assert.Equal(0, governor.Available);

        var held = await governor.AcquireAsync(3);
        // Needs 2 with only 1 free, so it waits.
        var large = governor.AcquireAsync(2);
        // One unit is free, but a queued waiter is never passed by a later, smaller one.
        var small = governor.AcquireAsync(1);
        Assert.False(large.IsCompleted);
        Assert.False(small.IsCompleted);

        // Releasing 3 units frees all 4: the 2-unit waiter is served first, then the 1-unit one,
        // and 4 − 2 − 1 leaves 1 available.
        held.Dispose();
        using var largeLease = await large;
        using var smallLease = await small;
        Assert.Equal(1, governor.Available);
    }

    [Fact]
    public async Task CpuGovernorDropsACancelledWaiterSoTheNextOneRuns()
    {
        // Capacity 2 with 1 held: the 2-unit request must wait, and the 1-unit request queues
        // behind it even though 1 unit is free.
        var governor = new OptimizationCpuCapacityGovernor(2);
        var held = await governor.AcquireAsync(1);
        using var cancel = new CancellationTokenSource();
        var blocked = governor.AcquireAsync(2, cancel.Token);
        var behind = governor.AcquireAsync(1);
        Assert.False(behind.IsCompleted);

        // Cancelling the front waiter removes it, so the 1-unit request behind it takes the free
        // unit without waiting for the held lease.
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await blocked);
        using var lease = await behind;
        held.Dispose();
        // Both the 1 unit from the released lease and the 1 held by the still-live lease are
        // counted: 2 − 1 = 1.
        Assert.Equal(1, governor.Available);
        // A zero request is refused when the call is made, not through the returned task, which is
        // why a plain Assert.Throws catches it.
        Assert.Throws<ArgumentOutOfRangeException>(() => governor.AcquireAsync(0));
    }

    /// <summary>
    /// CommissionPerMillion, MaxBidAskSpread and LongSpread count as execution costs, while
    /// SpreadFilter, the indicator periods, the task hour and a blank name do not.
    /// </summary>
    [Theory]
    [InlineData("CommissionPerMillion", true)]
    [InlineData("MaxBidAskSpread", true)]
    [InlineData("SpreadFilter", false)]
    [InlineData("LongSpread", true)]
    [InlineData("FastPeriod", false)]
    [InlineData("ATRPeriod", false)]
    [InlineData("TaskStartHour", false)]
    [InlineData(" ", false)]
    public void ExecutionCostNamesAreToldFromStrategyNames(string name, bool economics) =>
        Assert.Equal(economics, StrategyOptimizationParameterFilter.IsExecutionEconomicsParameter(name));

    [Fact]
    public void SizingAndCostRangesAreRefusedOnceInRequestOrder()
    {
        // Each range is a minimal 1-to-2 step 1 integer range, so only the names differ.
        ParameterRange Range(string name) => new(1, 2, 1) { Name = name, ParameterType = "int" };
        var disallowed = StrategyOptimizationParameterFilter.FindDisallowedOptimizationParameters(
            [Range("FastPeriod"), Range("LotSize"), Range("Slippage"), Range("lotsize"), Range("SlowPeriod")]);
        // "lotsize" differs from "LotSize" only in case and is not reported again: each refused
        // name appears once, in the order it was first requested.
        Assert.Equal(["LotSize", "Slippage"], disallowed);
    }
}
