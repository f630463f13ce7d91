/*
 * Extends AMTimeAndSales with a way to add quantity to the size and with two trade condition
 * fields, TradeCondition and TheirTradeCondition.
 */
using System;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.financial.marketdata.enums;

namespace welvoro.model.com.financial.marketdata
{
    public interface ITimeAndSales : AMTimeAndSales
    {
        void AddToSize(Int64 qty);

        TradeConditionEnum TradeCondition { get; set; }
        TradeConditionEnum TheirTradeCondition { get; set; }
        /// <summary>
        /// Any class already has a public ToString inherited from Object, which satisfies this
        /// member even without an override.
        /// </summary>
        string ToString();
    
    }//end interface:ITimeAndSales
}//end nsp:model.com.financial.marketdata
