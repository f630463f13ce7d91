using System;
using welvoro.model.com.financial.marketdata.enums;
using welvoro.model.api.com.financial.marketdata;

namespace welvoro.model.com.financial.marketdata
{
    public interface IMarketDataUpdateItem
    {
        // this can be updated/change/delete.  Currently, update/new/change are all update (see const declaration...)
        MDUpdateActionEnum MDUpdateAction { get; set; }

        // bid (level1, etc., etc.) or offer or trades
        MDEntryTypeEnum MDEntryType { get; set; }

        // double value for price 
        double MDEntryPx { get; set; }

        // the number of shares at the level
        long MDEntrySize { get; set; }

        // The minimum quantity reprented by this level.  
        long MinQty { get; set; }

        // if we know a unique id for the entry (used to update)
        // some exchanges support this, must will have to generate a
        // unique id for the price level
        String MDEntryID { get; set; }

        // how many orders at that level (not always known)
        int NumberOfOrders { get; set; }

        // who generated the md update
        String MDEntryOriginator { get; set; }

        // what currency (USD)
        String Currency { get; set; }

        // possible values: ATO, DMM, $ etc...
        String QuoteCondition { get; set; }

        /// <summary>
        /// Which side of the book this entry sits on.
        /// </summary>
        SideEnum Side { get; set; }

        // 1 - n. always greater then zero
        int MDEntryPositionNo { get; set; }

        // was generated from an implied trade
        bool ImpliedTrade { get; set; }
    }
}
