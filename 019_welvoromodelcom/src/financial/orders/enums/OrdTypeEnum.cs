/*
 * Holds the eleven order types as singleton objects, each with a name, an ordinal fixed by
 * declaration order and an InnerEnum value, plus a dictionary from one-character order-type codes
 * to those objects. The static constructor fills the dictionary and then the list returned by
 * values(). FromString reads the dictionary by code, and valueOf scans the list by name.
 */
using System.Collections.Generic;

namespace welvoro.model.com.financial.orders.enums
{
    public sealed class OrdTypeEnum
    {
        /// <summary>
        /// Ordinals follow this declaration order, not the wire codes: MARKET is ordinal 0 but code
        /// "1", and CROSS is ordinal 10 but code "8".
        /// </summary>
        public static readonly OrdTypeEnum MARKET = new OrdTypeEnum("MARKET", InnerEnum.MARKET);
        public static readonly OrdTypeEnum LIMIT = new OrdTypeEnum("LIMIT", InnerEnum.LIMIT);
        public static readonly OrdTypeEnum STOP = new OrdTypeEnum("STOP", InnerEnum.STOP);
        public static readonly OrdTypeEnum STOP_LIMIT = new OrdTypeEnum("STOP_LIMIT", InnerEnum.STOP_LIMIT);
        public static readonly OrdTypeEnum MARKET_ON_CLOSE = new OrdTypeEnum("MARKET_ON_CLOSE", InnerEnum.MARKET_ON_CLOSE);
        public static readonly OrdTypeEnum LIMIT_ON_CLOSE = new OrdTypeEnum("LIMIT_ON_CLOSE", InnerEnum.LIMIT_ON_CLOSE);
        public static readonly OrdTypeEnum CURRENEX_MARKET = new OrdTypeEnum("CURRENEX_MARKET", InnerEnum.CURRENEX_MARKET);
        public static readonly OrdTypeEnum PREVIOUSLY_QUOTED = new OrdTypeEnum("PREVIOUSLY_QUOTED", InnerEnum.PREVIOUSLY_QUOTED);
        public static readonly OrdTypeEnum CURRENEX_LIMIT = new OrdTypeEnum("CURRENEX_LIMIT", InnerEnum.CURRENEX_LIMIT);
        public static readonly OrdTypeEnum FOREX_PREVIOUSLY_QUOTED = new OrdTypeEnum("FOREX_PREVIOUSLY_QUOTED", InnerEnum.FOREX_PREVIOUSLY_QUOTED);
        public static readonly OrdTypeEnum CROSS = new OrdTypeEnum("CROSS", InnerEnum.CROSS);
        private static readonly System.Collections.Generic.IList<OrdTypeEnum> valueList = new System.Collections.Generic.List<OrdTypeEnum>();

        public enum InnerEnum
        {
            MARKET,
            LIMIT,
            STOP,
            STOP_LIMIT,
            MARKET_ON_CLOSE,
            LIMIT_ON_CLOSE,
            CURRENEX_MARKET,
            PREVIOUSLY_QUOTED,
            CURRENEX_LIMIT,
            FOREX_PREVIOUSLY_QUOTED,
            CROSS
        }

        public readonly InnerEnum innerEnumValue;
        private readonly string nameValue;
        private readonly int ordinalValue;
        private static int nextOrdinal = 0;
        /// <summary>
        /// Keys come from the static constructor below; no entry exists for "0", "6", "7", "9",
        /// "A", "E" or "G".
        /// </summary>
        static System.Collections.Generic.IDictionary<string, OrdTypeEnum> OrdTypeToEnum = new System.Collections.Generic.Dictionary<string, OrdTypeEnum>();
        static OrdTypeEnum()
        {
            OrdTypeToEnum["1"] = MARKET;
            OrdTypeToEnum["2"] = LIMIT;
            OrdTypeToEnum["3"] = STOP;
            OrdTypeToEnum["4"] = STOP_LIMIT;
            OrdTypeToEnum["5"] = MARKET_ON_CLOSE;
            OrdTypeToEnum["B"] = LIMIT_ON_CLOSE;
            OrdTypeToEnum["C"] = CURRENEX_MARKET;
            OrdTypeToEnum["D"] = PREVIOUSLY_QUOTED;
            OrdTypeToEnum["F"] = CURRENEX_LIMIT;
            OrdTypeToEnum["H"] = FOREX_PREVIOUSLY_QUOTED;
            // CROSS is added last even though its code "8" sits among the digit codes; insertion
            // order does not affect dictionary lookup, so the code "8" still finds CROSS.
            OrdTypeToEnum["8"] = CROSS;

            valueList.Add(MARKET);
            valueList.Add(LIMIT);
            valueList.Add(STOP);
            valueList.Add(STOP_LIMIT);
            valueList.Add(MARKET_ON_CLOSE);
            valueList.Add(LIMIT_ON_CLOSE);
            valueList.Add(CURRENEX_MARKET);
            valueList.Add(PREVIOUSLY_QUOTED);
            valueList.Add(CURRENEX_LIMIT);
            valueList.Add(FOREX_PREVIOUSLY_QUOTED);
            valueList.Add(CROSS);
        }

        /// <summary>
        /// Maps a wire code to its instance through the helper; FromString("B") yields
        /// LIMIT_ON_CLOSE, whose ordinal is 5.
        /// </summary>
        public static OrdTypeEnum FromString(string val)
        {
            return System.HashMapHelperClass.GetValueOrNull(OrdTypeToEnum, val);
        }

        /// <summary>
        /// Each call takes the next ordinal, so instances are numbered in the order their static
        /// fields are initialized; reordering the fields above renumbers ordinal().
        /// </summary>
        private OrdTypeEnum(string name, InnerEnum innerEnum)
        {
            this.nameValue = name;
            ordinalValue = nextOrdinal++;
            this.innerEnumValue = innerEnum;
        }

        public static System.Collections.Generic.IList<OrdTypeEnum> values()
        {
            return valueList;
        }

        public int ordinal()
        {
            return ordinalValue;
        }

        public override string ToString()
        {
            return nameValue;
        }

        /// <summary>
        /// Needs the exact upper-case name: "STOP_LIMIT" returns STOP_LIMIT, while the code "4" or
        /// the lower-case "stop_limit" throws ArgumentException.
        /// </summary>
        public static OrdTypeEnum valueOf(string name)
        {
            foreach (OrdTypeEnum enumInstance in OrdTypeEnum.valueList)
            {
                if (enumInstance.nameValue == name)
                {
                    return enumInstance;
                }
            }
            throw new System.ArgumentException(name);
        }
    }
}
