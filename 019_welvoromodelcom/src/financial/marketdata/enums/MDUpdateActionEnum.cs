/*
 * Turns market-data update-action codes into four singleton objects carrying a name, an ordinal
 * and an InnerEnum value. The static constructor fills both a code dictionary and the ordered
 * values() list. FromString reads the dictionary by code, and valueOf scans the list by name.
 */
using System.Collections.Generic;
using System;

namespace welvoro.model.com.financial.marketdata.enums
{
    public sealed class MDUpdateActionEnum
    {
        public static readonly MDUpdateActionEnum NEW = new MDUpdateActionEnum("NEW", InnerEnum.NEW);
        public static readonly MDUpdateActionEnum CHANGE = new MDUpdateActionEnum("CHANGE", InnerEnum.CHANGE);
        public static readonly MDUpdateActionEnum DELETE = new MDUpdateActionEnum("DELETE", InnerEnum.DELETE);
        public static readonly MDUpdateActionEnum OVERLAY = new MDUpdateActionEnum("OVERLAY", InnerEnum.OVERLAY);
        private static readonly System.Collections.Generic.IList<MDUpdateActionEnum> valueList = new System.Collections.Generic.List<MDUpdateActionEnum>();

        public enum InnerEnum
        {
            NEW,
            CHANGE,
            DELETE,
            OVERLAY
        }

        public readonly InnerEnum innerEnumValue;
        private readonly string nameValue;
        private readonly int ordinalValue;
        private static int nextOrdinal = 0;
        /// <summary>
        /// The codes are sparse: "0", "1" and "2" line up with ordinals 0 to 2, but OVERLAY is
        /// stored under "5" with ordinal 3, and nothing is stored under "3" or "4".
        /// </summary>
        static IDictionary<string, MDUpdateActionEnum> MDUpdateActionToEnum = new Dictionary<string, MDUpdateActionEnum>();
        static MDUpdateActionEnum()
        {
            MDUpdateActionToEnum["0"] = NEW;
            MDUpdateActionToEnum["1"] = CHANGE;
            MDUpdateActionToEnum["2"] = DELETE;
            MDUpdateActionToEnum["5"] = OVERLAY;

            valueList.Add(NEW);
            valueList.Add(CHANGE);
            valueList.Add(DELETE);
            valueList.Add(OVERLAY);
        }

        /// <summary>
        /// Resolves by wire code only, through the helper: "5" yields OVERLAY, while the name
        /// "OVERLAY" is not one of the keys.
        /// </summary>
        public static MDUpdateActionEnum FromString(string val)
        {

            return System.HashMapHelperClass.GetValueOrNull(MDUpdateActionToEnum, val);
        }

        private MDUpdateActionEnum(string name, InnerEnum innerEnum)
        {
            this.nameValue = name;
            ordinalValue = nextOrdinal++;
            this.innerEnumValue = innerEnum;
        }

        public static System.Collections.Generic.IList<MDUpdateActionEnum> values()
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
        /// Exact, case-sensitive match on the name string; any name that matches nothing, null
        /// included, lets the loop finish and throws ArgumentException.
        /// </summary>
        public static MDUpdateActionEnum valueOf(string name)
        {
            foreach (MDUpdateActionEnum enumInstance in MDUpdateActionEnum.valueList)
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
