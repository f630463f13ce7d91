/*
 * Represents the two market-data update kinds as singleton objects with a name, an ordinal and an
 * InnerEnum value. There is no code dictionary here: FromString decides with a single comparison,
 * and valueOf scans the two-entry list by name.
 */
using System;

namespace welvoro.model.com.financial.marketdata.enums
{
    public sealed class MDUpdateTypeEnum
    {
        public static readonly MDUpdateTypeEnum FULL = new MDUpdateTypeEnum("FULL", InnerEnum.FULL);
        public static readonly MDUpdateTypeEnum INCREMENTAL = new MDUpdateTypeEnum("INCREMENTAL", InnerEnum.INCREMENTAL);
        private static readonly System.Collections.Generic.IList<MDUpdateTypeEnum> valueList = new System.Collections.Generic.List<MDUpdateTypeEnum>();

        public enum InnerEnum
        {
            FULL,
            INCREMENTAL
        }

        public readonly InnerEnum innerEnumValue;
        private readonly string nameValue;
        private readonly int ordinalValue;
        private static int nextOrdinal = 0;

        static MDUpdateTypeEnum()
        {
            valueList.Add(FULL);
            valueList.Add(INCREMENTAL);
        }

        private MDUpdateTypeEnum(string name, InnerEnum innerEnum)
        {
            this.nameValue = name;
            ordinalValue = nextOrdinal++;
            this.innerEnumValue = innerEnum;
        }

        /// <summary>
        /// Only the exact code "0" gives FULL; every other string, including "" or "1", gives
        /// INCREMENTAL, and a null val throws NullReferenceException on the Equals call.
        /// </summary>
        public static MDUpdateTypeEnum FromString(string val)
        {
            if (!val.Equals("0"))
                return INCREMENTAL;
            return FULL;
        }

        public static System.Collections.Generic.IList<MDUpdateTypeEnum> values()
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
        /// Accepts only the names "FULL" and "INCREMENTAL"; the codes that FromString takes are not
        /// names, so valueOf("0") throws ArgumentException.
        /// </summary>
        public static MDUpdateTypeEnum valueOf(string name)
        {
            foreach (MDUpdateTypeEnum enumInstance in MDUpdateTypeEnum.valueList)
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
