/*
 * Declares the order-book entry and market-data request contracts. IBookEntry extends the
 * AMBookEntry interface with a minimum quantity, an originator id, merging of another entry,
 * separate size and order-count changes, and cloning. It also has three CopyTo overloads, which
 * add a price multiplier and then an addition factor. IMarketDataRequest is a set of settable
 * request fields, and its subscription type uses SubscriptionRequestTypeEnum.
 */
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.marketdata.enums;
using welvoro.model.com.financial.securities;
using System;
using System.Collections.Generic;

namespace welvoro.model.com.financial.marketdata
{
    public interface IBookEntry : IComparable<IBookEntry>, AMBookEntry
    {
        long MinQty { get; set; }
        void AddEntry(IBookEntry entry);
        void AddSize(long sizeChg, int numOrdsChg);
        IBookEntry Clone();
        String OriginatorID { get; set; }

        string ToString();
        void CopyTo(IBookEntry target);
        void CopyTo(IBookEntry target, double priceMultiplier);
        void CopyTo(IBookEntry target, double priceMultiplier, double additionFactor);
    }

    public interface IMarketDataRequest
    {
        string MDReqID { get; set; }
        SubscriptionRequestTypeEnum SubscriptionRequestType { get; set; }
        int MarketDepth { get; set; }
        MDUpdateTypeEnum MDUpdateType { get; set; }
        bool AggregatedBook { get; set; }
        string DeliverToCompID { get; set; }
        string Product { get; set; }
        string Currency { get; set; }
        string RequestLayers { get; set; }
        string TenorValue { get; set; }
        int OrderQty { get; set; }
        List<MDEntryTypeEnum> MdEntryTypeList { get; set; }
        List<IInstrument> InstrumentList { get; set; }
    }
}
