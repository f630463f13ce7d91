using System.Collections;
using System.Reflection;
using WELVORO.Api.Services;
using Xunit;

namespace WELVORO.Tests.LivePiecesE;

/// <summary>LiveTradingService piece .76: which stored protection requirements a broker position takes.</summary>
public sealed class ProtectionRequirementsTests
{
    private static object New(string type) => Activator.CreateInstance(typeof(LiveTradingService).GetNestedType(type, BindingFlags.NonPublic)!, nonPublic: true)!;

    private static T Get<T>(object target, string property) => (T)target.GetType().GetProperty(property)!.GetValue(target)!;

    [Fact]
    public void WithoutADirectMatch_TheNewestRequirementsWhoseOrderReachedTheBrokerAreTakenAndKeptForThePosition()
    {
        var session = New("LiveSessionEntry");
        var sent = New("ProtectionRequirements");
        var unsent = New("ProtectionRequirements");
        var older = New("ProtectionRequirements");
        var stored = Get<IDictionary>(session, "uka");
        stored[3L] = older;
        stored[5L] = sent;
        stored[9L] = unsent;
        var tracked = Get<IDictionary>(session, "uiy");
        foreach (var (key, brokerOrderId) in new[] { (3L, (long?)31), (5L, 55), (9L, null) })
        {
            var order = New("TrackedOrder");
            order.GetType().GetProperty("CTraderOrderId")!.SetValue(order, brokerOrderId);
            tracked[key] = order;
        }

        var method = typeof(LiveTradingService).GetMethod("TryResolveRequirements", BindingFlags.NonPublic | BindingFlags.Static)!;
        object?[] args = [session, 42L, null];

        Assert.True((bool)method.Invoke(null, args)!);
        Assert.Same(sent, args[2]);
        Assert.Same(sent, Get<IDictionary>(session, "ukb")[42L]);

        // A non-positive position id finds the same requirements but records nothing.
        args = [session, 0L, null];
        Assert.True((bool)method.Invoke(null, args)!);
        Assert.Single(Get<IDictionary>(session, "ukb"));
    }
}
