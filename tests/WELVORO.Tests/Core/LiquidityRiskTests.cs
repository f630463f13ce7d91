/*
 * Tests LiquidityRiskEngine. Positions that share a liquidity pool are liquidated together against
 * a share of daily volume, inconsistent pool data leaves positions unmodeled, and repeated ids are
 * refused. Funding measures how far an account is from stop-out.
 */
using WELVORO.Core.Risk;
using Xunit;

namespace WELVORO.Tests.Core;

public class LiquidityRiskTests
{
    /// <summary>
    /// Every position shares one pool and symbol, with gross notional equal to the absolute
    /// quantity times 10.
    /// </summary>
    private static LiquidityRiskPosition Position(string id, double quantity, double adv = 1000) => new()
    {
        Id = id, Symbol = "XYZ", LiquidityPoolId = "XYZ", QuantityUnit = "shares",
        SignedQuantity = quantity, GrossNotional = Math.Abs(quantity) * 10, AverageDailyVolume = adv,
        DailyVolatility = 0.02, FullSpreadBps = 10,
    };

    [Fact]
    public void PoolMembersAreLiquidatedTogetherAgainstParticipationCapacity()
    {
        var result = new LiquidityRiskEngine().Calculate(new LiquidityRiskInput
        {
            AsOf = new DateOnly(2025, 1, 2),
            Positions = [Position("long", 100), Position("short", -60)],
        });

        // Longs and shorts of one pool add up: 160 against 10% of 1,000 a day.
        var row = Assert.Single(result.Positions, p => p.Id == "long");
        Assert.Equal("MODELED", row.Status);
        // 100 plus 60 is 160 shares, and 160 over 100 a day gives 1.6 days.
        Assert.Equal(1.6, row.DaysToLiquidate!.Value, 10);
        // The 1.6 days need 2 whole sessions.
        Assert.Equal(2d, row.TradingSessions);
    }

    [Fact]
    public void ConflictingPoolDataAndBadInputAreNotModeled()
    {
        var result = new LiquidityRiskEngine().Calculate(new LiquidityRiskInput
        {
            AsOf = new DateOnly(2025, 1, 2),
            Positions = [Position("a", 100), Position("b", 50, adv: 2000)],
        });
        Assert.All(result.Positions, p => Assert.Equal("POOL_METADATA_CONFLICT", p.Reason));

        var duplicate = Assert.Throws<LiquidityRiskException>(() => new LiquidityRiskEngine().Calculate(new LiquidityRiskInput
        {
            AsOf = new DateOnly(2025, 1, 2),
            Positions = [Position("a", 100), Position("a", 50)],
        }));
        Assert.Equal("position_id_invalid", duplicate.Code);
    }

    [Fact]
    public void FundingMeasuresTheDistanceToStopOut()
    {
        // 10,000 over 5,000 gives a 200% level. At a 50% stop-out level equity may fall to 2,500,
        // a loss of 7,500, which is 5% of 150,000 and three times 2,500.
        var account = Assert.Single(LiquidityRiskEngine.Funding([new LiquidityFundingInput("acct", 10_000, 5_000, 150_000, 2_500, null)], 50));
        Assert.Equal("MODELED", account.Status);
        Assert.Equal(200d, account.MarginLevelPct);
        Assert.Equal(7_500d, account.LossToStopOut);
        Assert.Equal(5d, account.AdverseMovePctToStopOut);
        Assert.Equal(3d, account.WorstDaysToStopOut);
        // An empty account list with a level of 150 is refused.
        Assert.Throws<LiquidityRiskException>(() => LiquidityRiskEngine.Funding([], 150));
    }
}
