/*
 * Serializable, immutable pair of a quantity and a price in ticks; GetReqdChgQty returns the
 * quantity and GetTicks the tick price.
 */
using welvoro.model.com.market;
using System;

namespace welvoro.core.com.market
{
    [Serializable]
    public class QtyAtTicks : IQtyAtTicks
    {
        private long _qty;
        private long _ticks;
        public QtyAtTicks(long qty, long ticks)
        {
            _qty = qty;
            _ticks = ticks;
        }

        public long GetReqdChgQty()
        {
            return _qty;
        }

        public long GetTicks()
        {
            return _ticks;
        }
    }
}
