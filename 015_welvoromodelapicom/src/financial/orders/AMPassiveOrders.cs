/*
 * Holds an agent's resting quotes as sorted maps from tick price to quantity, using C5's
 * TreeDictionary, with BidsChanged and AsksChanged flags. Levels can be set, added to, subtracted
 * from or removed, either singly or as ranges above or below a tick; the Remove methods return a
 * bool.
 */
using C5;


namespace welvoro.model.api.com.financial.orders
{
    public interface AMPassiveOrders
    {
        string AgentName { get; set; }
        TreeDictionary<long, long> Bids { get; }
        TreeDictionary<long, long> Asks { get; }

        void SetBid(long ticks, long qty);
        void SetAsk(long ticks, long qty);
        void AddToBid(long ticks, long qty);
        void SubtractFromBid(long ticks, long qty);
        void AddToAsk(long ticks, long qty);
        void SubtractFromAsk(long ticks, long qty);
        bool RemoveBid(long ticks);
        bool RemoveBidHigherThan(long ticks);
        bool RemoveBidLowerThan(long ticks);
        bool RemoveBidAndHigher(long ticks);
        bool RemoveBidAndLower(long ticks);
        bool RemoveAsk(long ticks);
        bool RemoveAskHigherThan(long ticks);
        bool RemoveAskLowerThan(long ticks);
        bool RemoveAskAndHigher(long ticks);
        bool RemoveAskAndLower(long ticks);
        long GetInsideBidTicks();
        long GetInsideAskTicks();
        bool BidsChanged { get; set; }
        bool AsksChanged { get; set; }
        void Clear();
        void ClearBids();
        void ClearAsks();
        /// <summary>
        /// CopyTo, MergeTo and IsEquivalentTo each work against a second AMPassiveOrders, such as
        /// one AMAgentManager hands out through NewPassiveOrders or GetPassiveOrders.
        /// </summary>
        void CopyTo(AMPassiveOrders passiveOrders);
        void MergeTo(AMPassiveOrders passiveOrders);
        bool IsEquivalentTo(AMPassiveOrders passiveOrders);
    }
}
