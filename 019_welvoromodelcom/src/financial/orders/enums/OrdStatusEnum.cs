/*
 * Models order statuses as fifteen singleton objects, each with a name, an ordinal and an
 * InnerEnum value, and maps one-character status codes onto them. After every field initializer
 * has run, the static constructor fills StatusCodeToEnum and then the ordered values() list.
 * FromString resolves a code through the dictionary, valueOf resolves a name by scanning the list,
 * and IsLive sorts statuses into two groups by switching on the InnerEnum value.
 */
using System.Collections.Generic;

namespace welvoro.model.com.financial.orders.enums
{
    public sealed class OrdStatusEnum
    {
        public static readonly OrdStatusEnum NEW = new OrdStatusEnum("NEW", InnerEnum.NEW);
        public static readonly OrdStatusEnum PARTIALLY_FILLED = new OrdStatusEnum("PARTIALLY_FILLED", InnerEnum.PARTIALLY_FILLED);
        public static readonly OrdStatusEnum FILLED = new OrdStatusEnum("FILLED", InnerEnum.FILLED);
        public static readonly OrdStatusEnum DONE_FOR_THE_DAY = new OrdStatusEnum("DONE_FOR_THE_DAY", InnerEnum.DONE_FOR_THE_DAY);
        public static readonly OrdStatusEnum CANCELED = new OrdStatusEnum("CANCELED", InnerEnum.CANCELED);
        public static readonly OrdStatusEnum REPLACED = new OrdStatusEnum("REPLACED", InnerEnum.REPLACED);
        public static readonly OrdStatusEnum CANCEL_PENDING = new OrdStatusEnum("CANCEL_PENDING", InnerEnum.CANCEL_PENDING);
        public static readonly OrdStatusEnum STOPPED = new OrdStatusEnum("STOPPED", InnerEnum.STOPPED);
        public static readonly OrdStatusEnum REJECTED = new OrdStatusEnum("REJECTED", InnerEnum.REJECTED);
        public static readonly OrdStatusEnum SUSPENDED = new OrdStatusEnum("SUSPENDED", InnerEnum.SUSPENDED);
        public static readonly OrdStatusEnum PENDING_NEW = new OrdStatusEnum("PENDING_NEW", InnerEnum.PENDING_NEW);
        public static readonly OrdStatusEnum EXPIRED = new OrdStatusEnum("EXPIRED", InnerEnum.EXPIRED);
        public static readonly OrdStatusEnum ACCEPTED_FOR_BIDDING = new OrdStatusEnum("ACCEPTED_FOR_BIDDING", InnerEnum.ACCEPTED_FOR_BIDDING);
        public static readonly OrdStatusEnum PENDING_REPLACE = new OrdStatusEnum("PENDING_REPLACE", InnerEnum.PENDING_REPLACE);
        public static readonly OrdStatusEnum TRADE_CANCELLED = new OrdStatusEnum("TRADE_CANCELLED", InnerEnum.TRADE_CANCELLED);
        private static readonly System.Collections.Generic.IList<OrdStatusEnum> valueList = new System.Collections.Generic.List<OrdStatusEnum>();

        public enum InnerEnum
        {
            NEW,
            PARTIALLY_FILLED,
            FILLED,
            DONE_FOR_THE_DAY,
            CANCELED,
            REPLACED,
            CANCEL_PENDING,
            STOPPED,
            REJECTED,
            SUSPENDED,
            PENDING_NEW,
            EXPIRED,
            ACCEPTED_FOR_BIDDING,
            PENDING_REPLACE,
            TRADE_CANCELLED,
            /// <summary>
            /// An alias with the same underlying value as DONE_FOR_THE_DAY, so a switch cannot list
            /// both as separate case labels; no sixteenth OrdStatusEnum instance exists for it.
            /// </summary>
            DONE_FOR_DAY = DONE_FOR_THE_DAY
        }

        public readonly InnerEnum innerEnumValue;
        private readonly string nameValue;
        private readonly int ordinalValue;
        /// <summary>
        /// Static initializers run top to bottom, so the fifteen instances take ordinals 0 to 14
        /// from this field's default value before its initializer sets it to 0 again.
        /// </summary>
        private static int nextOrdinal = 0;

        static readonly IDictionary<string, OrdStatusEnum> StatusCodeToEnum = new System.Collections.Generic.Dictionary<string, OrdStatusEnum>(); //use string, because using char is different than using string in other languages

        static OrdStatusEnum()
        {
            StatusCodeToEnum["0"] = NEW;
            StatusCodeToEnum["1"] = PARTIALLY_FILLED;
            StatusCodeToEnum["2"] = FILLED;
            StatusCodeToEnum["3"] = DONE_FOR_THE_DAY;
            StatusCodeToEnum["4"] = CANCELED;
            StatusCodeToEnum["5"] = REPLACED;
            StatusCodeToEnum["6"] = CANCEL_PENDING;
            StatusCodeToEnum["7"] = STOPPED;
            StatusCodeToEnum["8"] = REJECTED;
            StatusCodeToEnum["9"] = SUSPENDED;
            // Digit codes "0" to "9" line up with ordinals 0 to 9; after that the letter codes
            // skip "B", "F" and "G", so "A" is PENDING_NEW (ordinal 10) and "H" is TRADE_CANCELLED
            // (ordinal 14).
            StatusCodeToEnum["A"] = PENDING_NEW;
            StatusCodeToEnum["C"] = EXPIRED;
            StatusCodeToEnum["D"] = ACCEPTED_FOR_BIDDING;
            StatusCodeToEnum["E"] = PENDING_REPLACE;
            StatusCodeToEnum["H"] = TRADE_CANCELLED;

            valueList.Add(NEW);
            valueList.Add(PARTIALLY_FILLED);
            valueList.Add(FILLED);
            valueList.Add(DONE_FOR_THE_DAY);
            valueList.Add(CANCELED);
            valueList.Add(REPLACED);
            valueList.Add(CANCEL_PENDING);
            valueList.Add(STOPPED);
            valueList.Add(REJECTED);
            valueList.Add(SUSPENDED);
            valueList.Add(PENDING_NEW);
            valueList.Add(EXPIRED);
            valueList.Add(ACCEPTED_FOR_BIDDING);
            valueList.Add(PENDING_REPLACE);
            valueList.Add(TRADE_CANCELLED);
        }

        /// <summary>
        /// Returns true for exactly six statuses: NEW, PARTIALLY_FILLED, REPLACED, CANCEL_PENDING,
        /// ACCEPTED_FOR_BIDDING and PENDING_REPLACE. PENDING_NEW, FILLED, CANCELED and every other
        /// status fall to default and return false, and a null argument throws
        /// NullReferenceException when innerEnumValue is read.
        /// </summary>
        public static bool IsLive(OrdStatusEnum val)
        {
            switch (val.innerEnumValue)
            {
                case InnerEnum.NEW:
                case InnerEnum.PARTIALLY_FILLED:
                case InnerEnum.REPLACED:
                case InnerEnum.CANCEL_PENDING:
                case InnerEnum.ACCEPTED_FOR_BIDDING:
                case InnerEnum.PENDING_REPLACE:
                    return true;
                default:
                    return false;

            }
        }

        /// <summary>
        /// Looks up a status code, not a name, through the helper; for example, FromString("2")
        /// gives FILLED, for which IsLive returns false.
        /// </summary>
        public static OrdStatusEnum FromString(string val)
        {
            return System.HashMapHelperClass.GetValueOrNull(StatusCodeToEnum, val);
        }

        private OrdStatusEnum(string name, InnerEnum innerEnum)
        {
            this.nameValue = name;
            ordinalValue = nextOrdinal++;
            this.innerEnumValue = innerEnum;
        }

        public static System.Collections.Generic.IList<OrdStatusEnum> values()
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
        /// Scans values() in ordinal order for an exact name match: "DONE_FOR_THE_DAY" succeeds,
        /// but the alias text "DONE_FOR_DAY" matches no instance name and throws ArgumentException.
        /// </summary>
        public static OrdStatusEnum valueOf(string name)
        {
            foreach (OrdStatusEnum enumInstance in OrdStatusEnum.valueList)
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
