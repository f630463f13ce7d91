/*
 * Translates order reject codes into ten fixed OrdRejReasonEnum instances: nine reachable by code,
 * and UNKNOWN as the fallback. The static constructor fills the code dictionary and the value list
 * once the field initializers have built the instances. FromString never returns null for a
 * non-null code, because a missed lookup is replaced by UNKNOWN.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using welvoro.model.api;

namespace welvoro.model.com.financial.orders.enums
{
    public sealed class OrdRejReasonEnum
    {
        public static readonly OrdRejReasonEnum BROKER_OPTION = new OrdRejReasonEnum("BROKER_OPTION", InnerEnum.BROKER_OPTION);
        public static readonly OrdRejReasonEnum UNKNOWN_SYMBOL = new OrdRejReasonEnum("UNKNOWN_SYMBOL", InnerEnum.UNKNOWN_SYMBOL);
        public static readonly OrdRejReasonEnum EXCHANGE_CLOSED = new OrdRejReasonEnum("EXCHANGE_CLOSED", InnerEnum.EXCHANGE_CLOSED);
        public static readonly OrdRejReasonEnum ORDER_EXCEEDS_LIMIT = new OrdRejReasonEnum("ORDER_EXCEEDS_LIMIT", InnerEnum.ORDER_EXCEEDS_LIMIT);
        public static readonly OrdRejReasonEnum TOO_LATE_TO_ENTER = new OrdRejReasonEnum("TOO_LATE_TO_ENTER", InnerEnum.TOO_LATE_TO_ENTER);
        public static readonly OrdRejReasonEnum UNKNOWN_ORDER = new OrdRejReasonEnum("UNKNOWN_ORDER", InnerEnum.UNKNOWN_ORDER);
        public static readonly OrdRejReasonEnum DUPLICATE_ORDER = new OrdRejReasonEnum("DUPLICATE_ORDER", InnerEnum.DUPLICATE_ORDER);
        public static readonly OrdRejReasonEnum DUPLICATE_OF_VERBAL_ORDER = new OrdRejReasonEnum("DUPLICATE_OF_VERBAL_ORDER", InnerEnum.DUPLICATE_OF_VERBAL_ORDER);
        public static readonly OrdRejReasonEnum STALE_ORDER = new OrdRejReasonEnum("STALE_ORDER", InnerEnum.STALE_ORDER);
        /// <summary>
        /// Listed in values but given no code, so FromString reaches it only through the fallback.
        /// </summary>
        public static readonly OrdRejReasonEnum UNKNOWN = new OrdRejReasonEnum("UNKNOWN", InnerEnum.UNKNOWN);

        private static readonly IList<OrdRejReasonEnum> valueList = new List<OrdRejReasonEnum>();

        public enum InnerEnum
        {
            BROKER_OPTION,
            UNKNOWN_SYMBOL,
            EXCHANGE_CLOSED,
            ORDER_EXCEEDS_LIMIT,
            TOO_LATE_TO_ENTER,
            UNKNOWN_ORDER,
            DUPLICATE_ORDER,
            DUPLICATE_OF_VERBAL_ORDER,
            STALE_ORDER,
            UNKNOWN
        }

        public readonly InnerEnum innerEnumValue;
        private readonly string nameValue;
        private readonly int ordinalValue;
        /// <summary>
        /// Initialized after the ten instances, which have already taken ordinals 0 through 9 from
        /// its default value.
        /// </summary>
        private static int nextOrdinal = 0;

        /// <summary>
        /// Must be filled in the static constructor, because its initializer runs after the
        /// instances and before that constructor.
        /// </summary>
        private static IDictionary<string, OrdRejReasonEnum> OrdRejReasonToEnum =
        new Dictionary<string, OrdRejReasonEnum>();

        private OrdRejReasonEnum(string name, InnerEnum innerEnum)
        {
            nameValue = name;
            ordinalValue = nextOrdinal++;
            innerEnumValue = innerEnum;
        }

        static OrdRejReasonEnum()
        {
            // Codes "0" to "8" map in declaration order, so the code digit equals each instance's
            // ordinal; for example, "3" is ORDER_EXCEEDS_LIMIT with ordinal 3.
            OrdRejReasonToEnum["0"] = BROKER_OPTION;
            OrdRejReasonToEnum["1"] = UNKNOWN_SYMBOL;
            OrdRejReasonToEnum["2"] = EXCHANGE_CLOSED;
            OrdRejReasonToEnum["3"] = ORDER_EXCEEDS_LIMIT;
            OrdRejReasonToEnum["4"] = TOO_LATE_TO_ENTER;
            OrdRejReasonToEnum["5"] = UNKNOWN_ORDER;
            OrdRejReasonToEnum["6"] = DUPLICATE_ORDER;
            OrdRejReasonToEnum["7"] = DUPLICATE_OF_VERBAL_ORDER;
            OrdRejReasonToEnum["8"] = STALE_ORDER;

            valueList.Add(BROKER_OPTION);
            valueList.Add(UNKNOWN_SYMBOL);
            valueList.Add(EXCHANGE_CLOSED);
            valueList.Add(ORDER_EXCEEDS_LIMIT);
            valueList.Add(TOO_LATE_TO_ENTER);
            valueList.Add(UNKNOWN_ORDER);
            valueList.Add(DUPLICATE_ORDER);
            valueList.Add(DUPLICATE_OF_VERBAL_ORDER);
            valueList.Add(STALE_ORDER);
            valueList.Add(UNKNOWN);
        }

        /// <summary>
        /// Looks the code up with GetValueOrNull, which gives null for a missing key, then swaps
        /// null for UNKNOWN, so "9", "10" and "" all return UNKNOWN. A null val throws in
        /// TryGetValue before the fallback is reached.
        /// </summary>
        public static OrdRejReasonEnum FromString(string val)
        {
            OrdRejReasonEnum returnValue = OrdRejReasonToEnum.GetValueOrNull(val);
            if (returnValue == null)
            {
                returnValue = UNKNOWN;
            }
            return returnValue;
        }


        /// <summary>
        /// Returns the shared list, so all callers see the same ten entries in declaration order.
        /// </summary>
        public static IList<OrdRejReasonEnum> values()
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
        /// Compares exact names, so "STALE_ORDER" is found while "stale_order" throws
        /// ArgumentException with the name as its message.
        /// </summary>
        public static OrdRejReasonEnum valueOf(string name)
        {
            foreach (OrdRejReasonEnum enumInstance in OrdRejReasonEnum.valueList)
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
