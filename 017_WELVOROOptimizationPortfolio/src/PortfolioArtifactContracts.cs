/*
 * Defines a string constant naming a portfolio artifact contract, so callers compare against one
 * shared value.
 */
namespace WELVORO.Optimization.Portfolio;

public static class PortfolioArtifactContracts
{
    public const string UtcDailyCloseReturnSleeveV1 = "UtcDailyCloseReturnSleeveV1";
}
