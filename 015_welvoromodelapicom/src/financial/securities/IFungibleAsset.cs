/*
 * An asset name with a matching-market id; AMAgentManager's GetPositionsByAsset uses it as a
 * dictionary key.
 */
using System;

namespace welvoro.model.api.com.financial.securities
{
    public interface IFungibleAsset : IComparable<IFungibleAsset>
    {
        string Asset { get; }
        int MatchingMarketID { get; set; }
    }
}
