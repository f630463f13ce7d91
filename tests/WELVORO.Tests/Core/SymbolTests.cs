using WELVORO.Core.Models;
using Xunit;

namespace WELVORO.Tests.Core;

public class SymbolTests
{
    [Fact]
    public void AnInteractiveBrokersCfdSuffixIsCutOffOnce()
    {
        // The two-letter suffix marks an Interactive Brokers CFD and only it is removed; the id
        // puts it back.
        var parsed = Symbol.Parse("XYZpm");
        Assert.Equal(("XYZ", AssetClass.CFD, Market.InteractiveBrokers), (parsed.Ticker, parsed.AssetClass, parsed.Market));
        Assert.Equal(parsed, new Symbol("XYZam", AssetClass.CFD, Market.InteractiveBrokers));
        Assert.Equal("XYZpm_InteractiveBrokers", parsed.ToString());
    }
}
