/*
 * Supplies a matching rule where an incoming order fills against the best opposite price level.
 * Live resting orders are taken one after another, in the order they sit in that level's list,
 * each at its resting price.
 */
using System.Collections.Generic;
using welvoro.core.com.financial.orders;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.enums;

namespace welvoro.core.com.market.matching.engine
{
    public class MatchingEngineFIFO : MatchingEngine
    {
        public MatchingEngineFIFO
        (
            MatchingEngineMarket  parentMarket,
            MatchingEngineConfig  config
        )
        :
         base(parentMarket, config)
        {
        }

        /// <summary>
        /// Returns null when the book is not crossed, the opposite side has no tree, a fill-or-kill
        /// cannot be fully met, or the best level is missing or the order has nothing left.
        /// Example: a buy with 150 left against live orders A 100 and B 80 yields A 100, B 50 and
        /// the buy 150, with the buy's price set to the last fill.
        /// </summary>
        protected override Dictionary<string, KeyValuePair<double, long>> GetMatches
        (
            IVirtualOrderSingle vos
        )
        {
            if (IsCrossed())
            {
            
                var matches = new Dictionary<string, KeyValuePair<double, long>>();
                InternalSidedOrderBook bo = null;
                var virtualQty = vos.LeavesQty;
                var masterClOrdId = vos.ClOrdID;
                if (vos.Side.innerEnumValue == SideEnum.InnerEnum.BUY)
                {
                    bo = Book.Offers;
                }
                else
                {
                    bo = Book.Bids;
                }
                var bestPriceTree = bo.Book;
                if (bestPriceTree == null)
                {
                    return null;
                }
                // Checks the whole quantity available up to the order's limit, not just the best
                // level, before any fill is built.
                if (vos.TimeInForce == TimeInForceEnum.FillOrKill)
                {
                    // limit to quantity at this price or better
                    if(bo.getQuantityTo(vos.Price) < vos.LeavesQty)
                    {
                        return null;
                    }
                }
                // Only the best level is used here; CheckForMatches calls again to reach deeper
                // levels.
                var bestBook = bestPriceTree[bo.BestPrice];
                if ((bestBook != null)  && virtualQty > 0)
                {
                    foreach (var order in bestBook)
                    {
                        if (order.IsLive())
                        {
                            var fillPx = order.Price;
                            if (virtualQty <= order.LeavesQty)
                            {
                                matches = AddFillQty(matches, masterClOrdId, virtualQty, fillPx);
                                // Aggressor and resting order get the same quantity, so the
                                // aggressor's entry sums across the level.
                                matches = AddFillQty(matches, order.ClOrdID, virtualQty, fillPx);
                                virtualQty -= virtualQty;
                            }
                            else
                            {
                                matches = AddFillQty(matches, masterClOrdId, order.LeavesQty, fillPx);
                                matches = AddFillQty(matches, order.ClOrdID, order.LeavesQty, fillPx);
                                virtualQty -= order.LeavesQty;
                            }
                            if (virtualQty == 0) break;
                        }
                    }
                    return matches;
                }
                return null;
            }
            return null;
        }
    }
}
