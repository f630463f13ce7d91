/*
 * Labels whether stored bar prices are raw or adjusted for splits, dividends, or both.
 */
namespace WELVORO.Data.Loading;

/// <summary>Represents CorporateActionPriceBasis.</summary>
public enum CorporateActionPriceBasis
{
    Unknown,
    Raw,
    SplitAdjusted,
    DividendAdjusted,
    SplitAndDividendAdjusted
}
