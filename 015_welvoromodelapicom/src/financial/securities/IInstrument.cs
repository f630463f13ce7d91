/*
 * Describes a tradable instrument: identity and market, contract terms, tick size and value,
 * currency, trading hours, its fungible asset and its own latency model. Prices and ticks convert
 * both ways. Price-to-tick conversion comes in plain, floor and ceiling forms, which give
 * different results when a price falls between ticks.
 */
using welvoro.model.api.com.config.latency;
using welvoro.model.api.com.financial.securities.enums;
using System;

namespace welvoro.model.api.com.financial.securities
{
    public interface IInstrument : IComparable<IInstrument>
    {
        AMTradingHours TradingHours { get; set; }

        IFungibleAsset FungibleAsset { get; set; }

        string UniqueId { get; set; }
        int MatchingMarketID { get; set; }
        string MarketName { get; set; }
        object Market { get; set; }
        string Symbol { get; set; }
        string SecurityExchange { get; set; }

        string SecurityDesc { get; set; }

        string SecurityType { get; set; }
        double TickSize { get; set; }
        double TickValue { get; set; }
        double PointValue { get; }
        string MaturityMonthYear { get; set; }
        string MaturityDay { get; set; }
        string PutOrCall { get; set; }
        string StrikePrice { get; set; }
        int TickPrecision { get; set; }
        string Currency { get; set; }
        double CurrencyValue { get; set; }
        int CompareTo(IInstrument o);
        long ConvertPriceToTicks(double price);
        long ConvertPriceToTicksFloor(double price);
        long ConvertPriceToTicksCeil(double price);

        /// <summary>
        /// Ticks are taken as a double, so fractional tick values such as a midpoint can be
        /// converted.
        /// </summary>
        double ConvertTicksToPrice(double ticks);

        void ResetFungibleAsset();
        IInstrument Clone();

        InstrumentTypeEnum InstrumentType { get; set; }

        AMLatencySettings InstLatency { get; set; }
    }

}
