/*
 * Covers CTraderComparisonService as registered in the started API, along with its static helpers:
 * optimization id resolution on requests, timeframe code formatting, conversion of a commission
 * schedule to a tuple, and request equivalence. It also covers the Docker image reference check of
 * PortfolioCTraderOptimizationService. Only the first test needs a host; the rest call the static
 * methods directly.
 */
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.ApiOpt;

public class CTraderComparisonTests
{
    [Fact]
    public async Task TheStartRegistersTheComparisonServiceAndItListsTheSavedComparisons()
    {
        await using var api = await ApiHost.StartAsync();
        var service = api.App.Services.GetRequiredService<CTraderComparisonService>();
        var statuses = service.GetAllStatuses();
        // Zip with Skip(1) pairs each status with the next one, so this checks the list is ordered
        // newest first by UpdatedAtUtc; an empty or one-item list passes with no pairs.
        Assert.All(statuses.Zip(statuses.Skip(1)), pair => Assert.True(pair.First.UpdatedAtUtc >= pair.Second.UpdatedAtUtc));

        // Without optimization ids the request is kept; candidates that name only some are refused;
        // a named optimization that is not stored is reported missing.
        var plain = new CTraderComparisonRequest { Candidates = [new CTraderComparisonCandidate { BacktestId = "b1" }] };
        // With no optimization id anywhere, the very same request object comes back.
        Assert.Same(plain, await service.ResolveOptimizationIdsAsync(plain));
        var mixed = new CTraderComparisonRequest { Candidates = [new() { BacktestId = "b1", OptimizationId = "opt-1" }, new() { BacktestId = "b2" }] };
        await Assert.ThrowsAsync<ArgumentException>(() => service.ResolveOptimizationIdsAsync(mixed));
        // Setting the id on the request itself rather than on a candidate starts a lookup, which
        // fails because nothing named opt-1 is stored.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ResolveOptimizationIdsAsync(plain with { OptimizationId = "opt-1" }));
        Assert.Contains("opt-1", missing.Message);
    }

    [Fact]
    public void ReferenceTimeframesTakeTheCTraderCodeWithTheUnitInFront()
    {
        Assert.Equal("M15", CTraderComparisonService.FormatTimeframeCode("15m"));
        // Both 15m and m15 become M15, with the unit moved to the front and upper-cased; codes
        // already in that form, such as D1 and MN3, pass through unchanged.
        Assert.Equal("M15", CTraderComparisonService.FormatTimeframeCode("m15"));
        Assert.Equal("D1", CTraderComparisonService.FormatTimeframeCode("D1"));
        Assert.Equal("MN3", CTraderComparisonService.FormatTimeframeCode("MN3"));
        // A whitespace-only code is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => CTraderComparisonService.FormatTimeframeCode(" "));
    }

    [Fact]
    public void OnlyAnEmptyOrOneSideScopedVisibleCommissionScheduleCompiles()
    {
        // All schedule fields except the component list are fixed; USD is the currency that comes
        // back as the tuple's last item.
        static BacktestCommissionScheduleRequest Schedule(params BacktestCommissionComponentRequest[] components) =>
            new("USD", "1", DateTime.UtcNow, null, "Round", "UTC", null!, "None", "Account", "Round", 0m, "CreationThrough1stFill", components.ToList());
        static BacktestCommissionComponentRequest Component(decimal rate, string side = "Side") =>
            new("Order", "TradeValue", side, rate, 0m, 0m, 0m, "Round", 0m, []);

        Assert.Equal(("Round", 0m, 0m, "USD"), CTraderComparisonService.BuildCommissionTuple(Schedule()));
        // An empty list gives Round with zero rates, while one component on side Side at rate 30
        // gives a Component tuple carrying 30.
        Assert.Equal(("Component", 30m, 0m, "USD"), CTraderComparisonService.BuildCommissionTuple(Schedule(Component(30m))));
        // A zero rate, a Trader side and two components are each refused with
        // NotSupportedException.
        Assert.Throws<NotSupportedException>(() => CTraderComparisonService.BuildCommissionTuple(Schedule(Component(0m))));
        Assert.Throws<NotSupportedException>(() => CTraderComparisonService.BuildCommissionTuple(Schedule(Component(30m, "Trader"))));
        Assert.Throws<NotSupportedException>(() => CTraderComparisonService.BuildCommissionTuple(Schedule(Component(30m), Component(30m))));
    }

    [Fact]
    public void RequestsMatchOnOrdinalTextAndOnDecimalValueWhateverItsScale()
    {
        var request = new CTraderComparisonRequest { Symbol = "EURUSD", CommissionRate = 1.0m };
        // 1.0 and 1.00 are equal decimals despite their different scale, so they match, while text
        // such as the symbol is compared case-sensitively.
        Assert.True(CTraderComparisonService.AreRequestsEquivalent(request, request with { CommissionRate = 1.00m }));
        Assert.False(CTraderComparisonService.AreRequestsEquivalent(request, request with { Symbol = "eurusd" }));
        Assert.False(CTraderComparisonService.AreRequestsEquivalent(request, request with { EnableSwaps = true }));
    }

    [Fact]
    public void DockerImagesMustBeLocalOrPinnedByDigest()
    {
        var digest = "@sha256:" + new string('a', 64);
        // A local name with a tag is accepted, a registry image passes only with a sha256 digest
        // of 64 characters, and text with a space or a leading dash is refused.
        Assert.True(PortfolioCTraderOptimizationService.IsSafeDockerImageReference("ctrader-cli:5.1"));
        Assert.True(PortfolioCTraderOptimizationService.IsSafeDockerImageReference("registry.example.com/ctrader/cli" + digest));
        Assert.False(PortfolioCTraderOptimizationService.IsSafeDockerImageReference("registry.example.com/ctrader/cli:latest"));
        Assert.False(PortfolioCTraderOptimizationService.IsSafeDockerImageReference("ctrader-cli --privileged"));
        Assert.False(PortfolioCTraderOptimizationService.IsSafeDockerImageReference("-v/:/host"));
    }
}
