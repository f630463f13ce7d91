/*
 * Maps market-data entry codes to fourteen singleton objects, each holding a name, an ordinal and
 * an InnerEnum value usable in a switch. The static constructor first fills a dictionary keyed by
 * one-character strings, then the ordered list behind values(). FromString takes a wire code and
 * valueOf takes the name text, so the inputs are not interchangeable: valueOf("0") throws rather
 * than returning BID.
 */
using System.Collections.Generic;
using System;

namespace welvoro.model.com.financial.marketdata.enums
{
    public sealed class MDEntryTypeEnum
    {
        /// <summary>
        /// Declaration order here sets ordinal(): BID is 0 and IMPLIED_ASK is 13, matching both the
        /// InnerEnum positions and the Add order in the static constructor.
        /// </summary>
        public static readonly MDEntryTypeEnum BID = new MDEntryTypeEnum("BID", InnerEnum.BID);
        public static readonly MDEntryTypeEnum ASK = new MDEntryTypeEnum("ASK", InnerEnum.ASK);
        public static readonly MDEntryTypeEnum TRADE = new MDEntryTypeEnum("TRADE", InnerEnum.TRADE);
        public static readonly MDEntryTypeEnum INDEX_VALUE = new MDEntryTypeEnum("INDEX_VALUE", InnerEnum.INDEX_VALUE);
        public static readonly MDEntryTypeEnum OPENING_PRICE = new MDEntryTypeEnum("OPENING_PRICE", InnerEnum.OPENING_PRICE);
        public static readonly MDEntryTypeEnum CLOSING_PRICE = new MDEntryTypeEnum("CLOSING_PRICE", InnerEnum.CLOSING_PRICE);
        public static readonly MDEntryTypeEnum SETTLEMENT_PRICE = new MDEntryTypeEnum("SETTLEMENT_PRICE", InnerEnum.SETTLEMENT_PRICE);
        public static readonly MDEntryTypeEnum HIGH_PRICE = new MDEntryTypeEnum("HIGH_PRICE", InnerEnum.HIGH_PRICE);
        public static readonly MDEntryTypeEnum LOW_PRICE = new MDEntryTypeEnum("LOW_PRICE", InnerEnum.LOW_PRICE);
        public static readonly MDEntryTypeEnum RESET_ORDER_BOOK = new MDEntryTypeEnum("RESET_ORDER_BOOK", InnerEnum.RESET_ORDER_BOOK);
        public static readonly MDEntryTypeEnum HIGH_BID = new MDEntryTypeEnum("HIGH_BID", InnerEnum.HIGH_BID);
        public static readonly MDEntryTypeEnum LOW_OFFER = new MDEntryTypeEnum("LOW_OFFER", InnerEnum.LOW_OFFER);
        public static readonly MDEntryTypeEnum IMPLIED_BID = new MDEntryTypeEnum("IMPLIED_BID", InnerEnum.IMPLIED_BID);
        public static readonly MDEntryTypeEnum IMPLIED_ASK = new MDEntryTypeEnum("IMPLIED_ASK", InnerEnum.IMPLIED_ASK);
        private static readonly System.Collections.Generic.IList<MDEntryTypeEnum> valueList = new System.Collections.Generic.List<MDEntryTypeEnum>();

        public enum InnerEnum
        {
            BID,
            ASK,
            TRADE,
            INDEX_VALUE,
            OPENING_PRICE,
            CLOSING_PRICE,
            SETTLEMENT_PRICE,
            HIGH_PRICE,
            LOW_PRICE,
            RESET_ORDER_BOOK,
            HIGH_BID,
            LOW_OFFER,
            IMPLIED_BID,
            IMPLIED_ASK
        }

        public readonly InnerEnum innerEnumValue;
        private readonly string nameValue;
        private readonly int ordinalValue;
        private static int nextOrdinal = 0;
        /// <summary>
        /// For the digit codes the code equals the ordinal ("2" is TRADE, ordinal 2), but the
        /// letter codes break this pattern: "J" maps to RESET_ORDER_BOOK, whose ordinal is 9.
        /// </summary>
        static IDictionary<string, MDEntryTypeEnum> MDEntryTypeToEnum = new Dictionary<string, MDEntryTypeEnum>();
        /// <summary>
        /// This body runs after every static field initializer, so the instances, this dictionary
        /// and valueList all exist before any entry is added.
        /// </summary>
        static MDEntryTypeEnum()
        {
            MDEntryTypeToEnum["0"] = BID;
            MDEntryTypeToEnum["1"] = ASK;
            MDEntryTypeToEnum["2"] = TRADE;
            MDEntryTypeToEnum["3"] = INDEX_VALUE;
            MDEntryTypeToEnum["4"] = OPENING_PRICE;
            MDEntryTypeToEnum["5"] = CLOSING_PRICE;
            MDEntryTypeToEnum["6"] = SETTLEMENT_PRICE;
            MDEntryTypeToEnum["7"] = HIGH_PRICE;
            MDEntryTypeToEnum["8"] = LOW_PRICE;
            MDEntryTypeToEnum["J"] = RESET_ORDER_BOOK;
            MDEntryTypeToEnum["N"] = HIGH_BID;
            MDEntryTypeToEnum["O"] = LOW_OFFER;
            MDEntryTypeToEnum["Y"] = IMPLIED_BID;
            MDEntryTypeToEnum["Z"] = IMPLIED_ASK;

            valueList.Add(BID);
            valueList.Add(ASK);
            valueList.Add(TRADE);
            valueList.Add(INDEX_VALUE);
            valueList.Add(OPENING_PRICE);
            valueList.Add(CLOSING_PRICE);
            valueList.Add(SETTLEMENT_PRICE);
            valueList.Add(HIGH_PRICE);
            valueList.Add(LOW_PRICE);
            valueList.Add(RESET_ORDER_BOOK);
            valueList.Add(HIGH_BID);
            valueList.Add(LOW_OFFER);
            valueList.Add(IMPLIED_BID);
            valueList.Add(IMPLIED_ASK);
        }

        /// <summary>
        /// Looks the code up in MDEntryTypeToEnum through the helper; only the fourteen keys set in
        /// the static constructor are stored, for example "Y" for IMPLIED_BID.
        /// </summary>
        public static MDEntryTypeEnum FromString(string val)
        {
            return System.HashMapHelperClass.GetValueOrNull(MDEntryTypeToEnum, val);
        }

        private MDEntryTypeEnum(string name, InnerEnum innerEnum)
        {
            this.nameValue = name;
            ordinalValue = nextOrdinal++;
            this.innerEnumValue = innerEnum;
        }

        /// <summary>
        /// Returns the class's own list rather than a copy, so callers get the same list object
        /// that valueOf scans.
        /// </summary>
        public static System.Collections.Generic.IList<MDEntryTypeEnum> values()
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
        /// Linear scan using string equality, which is case-sensitive: "TRADE" returns TRADE, while
        /// "trade" or the code "2" throws ArgumentException with the input as its message.
        /// </summary>
        public static MDEntryTypeEnum valueOf(string name)
        {
            foreach (MDEntryTypeEnum enumInstance in MDEntryTypeEnum.valueList)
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
