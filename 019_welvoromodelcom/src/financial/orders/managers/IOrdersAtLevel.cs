using System;
using System.Collections;
using System.Collections.Generic;

namespace welvoro.model.com.financial.orders.managers
{
    /// <summary>
    /// The orders at one price level, with active and pending quantities counted apart.
    /// </summary>
    public interface IOrdersAtLevel : IEnumerable<IOrderWrapper>
    {
        void AddPendingQty(Int64 qty);
        void AddActiveQty(Int64 qty);

        void AddOrder(IOrderWrapper order);
        void RemoveOrder(IOrderWrapper order);
        /// <summary>
        /// Moves qty from the pending count to the active count.
        /// </summary>
        void PendingToActive(Int64 qty);

        Int64 ActiveQty { get; }
        Int64 PendingQty { get; }

        IOrdersAtLevelMap Map { get; }

        // the level this belongs to...
        Int64 LevelNum { get; }

        // returns the last order that was added at this level...
        IOrderWrapper LastOrder { get; }

        // verify that what we say the total qty, pendign qty, etc., are
        // is what they really are.  Used to verify whenDB loads happen...
        void RebuildLevelCnts();

        String ToString();
    }
}
