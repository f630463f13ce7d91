/*
 * Wraps InstrumentTradingStatus values in six fixed instances keyed by numeric status codes.
 * FromString maps a code to an instance or null, and the static predicates treat null as neither
 * tradable nor halted, so a code lookup can be passed straight to them. Field names and stored
 * names differ, and valueOf and ToString use the stored names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using welvoro.model.api.com.financial.marketdata;

namespace welvoro.model.com.financial.securities.enums
{
    public sealed class SecurityTradingStatusEnum
    {
        public static readonly SecurityTradingStatusEnum TradingHalt = new SecurityTradingStatusEnum("TRADING_HALT", InstrumentTradingStatus.TRADING_HALT);
        public static readonly SecurityTradingStatusEnum ReadyToTrade = new SecurityTradingStatusEnum("READY_TO_TRADE", InstrumentTradingStatus.READY_TO_TRADE);
        /// <summary>
        /// The stored name is "POST_TRADE", so valueOf("POST_TRADE") finds this instance while
        /// valueOf("PostMarket") throws.
        /// </summary>
        public static readonly SecurityTradingStatusEnum PostMarket = new SecurityTradingStatusEnum("POST_TRADE", InstrumentTradingStatus.POST_TRADE);
        public static readonly SecurityTradingStatusEnum PreMarket = new SecurityTradingStatusEnum("PRE_TRADE", InstrumentTradingStatus.PRE_TRADE);
        public static readonly SecurityTradingStatusEnum MarketClosed = new SecurityTradingStatusEnum("MARKET_CLOSED", InstrumentTradingStatus.MARKET_CLOSED);
        public static readonly SecurityTradingStatusEnum Unknown = new SecurityTradingStatusEnum("UNKNOWN", InstrumentTradingStatus.UNKNOWN);

        private static readonly IList<SecurityTradingStatusEnum> ValueList = new List<SecurityTradingStatusEnum>();

        /// <summary>
        /// Holds the wrapped status value, which the predicates compare instead of comparing
        /// instances.
        /// </summary>
        public readonly InstrumentTradingStatus InnerEnumValue;
        private readonly string _nameValue;
        private readonly int _ordinalValue;
        private static int _nextOrdinal = 0;

        /// <summary>
        /// Filled in the static constructor, because this initializer runs after the six instances
        /// exist.
        /// </summary>
        private static IDictionary<string, SecurityTradingStatusEnum> StatusToEnum =
        new Dictionary<string, SecurityTradingStatusEnum>();
        private SecurityTradingStatusEnum(string name, InstrumentTradingStatus innerEnum)
        {
            _nameValue = name;
            _ordinalValue = _nextOrdinal++;
            InnerEnumValue = innerEnum;
        }

        static SecurityTradingStatusEnum()
        {
            // Keys are decimal strings, so "02" or " 2" do not match "2" and look up to null.
            StatusToEnum["2"] = TradingHalt;
            StatusToEnum["17"] = ReadyToTrade;
            StatusToEnum["98"] = PostMarket;
            StatusToEnum["99"] = PreMarket;
            StatusToEnum["89"] = MarketClosed;
            StatusToEnum["20"] = Unknown;
            ValueList.Add(TradingHalt);
            ValueList.Add(ReadyToTrade);
            ValueList.Add(PostMarket);
            ValueList.Add(PreMarket);
            ValueList.Add(MarketClosed);
            ValueList.Add(Unknown);
        }

        /// <summary>
        /// Unmapped codes such as "18" return null, not Unknown; Unknown is reached only through
        /// code "20".
        /// </summary>
        public static SecurityTradingStatusEnum FromString(string val)
        {
            return StatusToEnum.GetValueOrNull(val);
        }

        /// <summary>
        /// True only for an instance whose inner value is READY_TO_TRADE; null and the other five
        /// give false.
        /// </summary>
        public static bool IsAvailableForTrading(SecurityTradingStatusEnum status)
        {
            if (status == null) return false;
            if (status.InnerEnumValue == InstrumentTradingStatus.READY_TO_TRADE) return true;
            return false;
        }

        /// <summary>
        /// Null gives false, so an unmapped code is not reported as halted.
        /// </summary>
        public static bool IsTradingHalted(SecurityTradingStatusEnum status)
        {
            if (status == null) return false;
            if (status.InnerEnumValue == InstrumentTradingStatus.TRADING_HALT) return true;
            return false;
        }


        /// <summary>
        /// Applies the same check as IsAvailableForTrading to this instance, so it never sees null.
        /// </summary>
        public bool availableForTrading
        {
            get
            {
                return IsAvailableForTrading(this);
            }
        }


        public static IList<SecurityTradingStatusEnum> values()
        {
            return ValueList;
        }

        public int ordinal()
        {
            return _ordinalValue;
        }

        public override string ToString()
        {
            return _nameValue;
        }

        public static SecurityTradingStatusEnum valueOf(string name)
        {
            foreach (SecurityTradingStatusEnum enumInstance in ValueList)
            {
                if (enumInstance._nameValue == name)
                {
                    return enumInstance;
                }
            }
            throw new ArgumentException(name);
        }
    }
}
