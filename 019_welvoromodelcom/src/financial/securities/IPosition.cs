/*
 * Extends AMPosition with ways to change a position: by a raw fill (side, size, price, time), by
 * applying or undoing an execution report, and by attaching an inventory.
 */
using System;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.orders;

namespace welvoro.model.com.financial.securities
{
    public interface IPosition : AMPosition
    {
        IInstrument Inst { get; set; }

        void AddFill(SideEnum side, Int64 tradeSize, Double price, Int64 transactTime);

        void AddToTotalSharesTrades(Int64 qty);

        void ProcessChange(IExecutionReport er);

        /// <summary>
        /// This takes the same IExecutionReport type as ProcessChange.
        /// </summary>
        void UndoChange(IExecutionReport er);

        void AttachInventory(IInventory inventory);
    }
}
