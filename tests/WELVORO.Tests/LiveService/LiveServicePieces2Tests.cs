using WELVORO.Api.Services;
using Xunit;

namespace WELVORO.Tests.LiveService;

/// <summary>The broker order labels of LiveTradingService piece .53: owned prefix, manual form, length limit.</summary>
public sealed class LiveServicePieces2Tests
{
    [Fact]
    public void BuildOrderLabel_ManualStrategyAndLengthRules()
    {
        // A blank strategy is a manual order: the default prefix gets the fixed MANUAL text.
        Assert.Equal("WELVORO-7-MANUAL", LiveTradingService.BuildOrderLabel(7, " ", "run-1"));

        // A strategy whose label would read as a manual chart label gets a leading "S".
        Assert.Equal("WELVORO-7-SManual", LiveTradingService.BuildOrderLabel(7, "Manual", string.Empty));

        // A long name is cut so the label stays within 50 characters and keeps its instance key.
        var label = LiveTradingService.BuildOrderLabel(123, new string('A', 80), "inst", includeInstanceKey: true);
        Assert.Equal(50, label.Length);
        Assert.StartsWith("WELVORO-123-AAA", label);
        Assert.EndsWith("-inst", label);
    }
}
