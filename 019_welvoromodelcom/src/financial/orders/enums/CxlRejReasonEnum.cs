/*
 * Emulates a closed enum with a sealed class and three fixed instances, each holding a name, a
 * creation-order ordinal and a matching InnerEnum value. FromString maps wire codes to instances
 * and valueOf maps names.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace welvoro.model.com.financial.orders.enums
{
    public sealed class CxlRejReasonEnum
    {
        public static readonly CxlRejReasonEnum UNKNOWN_ORDER = new CxlRejReasonEnum("UNKNOWN_ORDER", InnerEnum.UNKNOWN_ORDER);
        public static readonly CxlRejReasonEnum BROKER_OPTION = new CxlRejReasonEnum("BROKER_OPTION", InnerEnum.BROKER_OPTION);
        public static readonly CxlRejReasonEnum ACTION_PENDING = new CxlRejReasonEnum("ACTION_PENDING", InnerEnum.ACTION_PENDING);

        /// <summary>
        /// This is initialized after the three instances, so the static constructor, not this
        /// initializer, must add them.
        /// </summary>
        private static readonly IList<CxlRejReasonEnum> valueList = new List<CxlRejReasonEnum>();

        public enum InnerEnum
        {
            UNKNOWN_ORDER,
            BROKER_OPTION,
            ACTION_PENDING
        }

        public readonly InnerEnum innerEnumValue;
        private readonly string nameValue;
        private readonly int ordinalValue;
        /// <summary>
        /// Its initializer runs after the instances are built, so they count up from the default 0
        /// and get ordinals 0, 1 and 2; the field then reads 0 again.
        /// </summary>
        private static int nextOrdinal = 0;

        private CxlRejReasonEnum(string name, InnerEnum innerEnum)
        {
            nameValue = name;
            ordinalValue = nextOrdinal++;
            innerEnumValue = innerEnum;
        }

        /// <summary>
        /// "1" gives UNKNOWN_ORDER, "2" gives BROKER_OPTION, and any other string, including "",
        /// falls to ACTION_PENDING; a null val throws on the Equals call.
        /// </summary>
        public static CxlRejReasonEnum FromString(string val)
        {
            if (val.Equals("1"))
            {
                return UNKNOWN_ORDER;
            }
            else if (val.Equals("2"))
            {
                return BROKER_OPTION;
            }
            return ACTION_PENDING;
        }

        static CxlRejReasonEnum()
        {
            valueList.Add(UNKNOWN_ORDER);
            valueList.Add(BROKER_OPTION);
            valueList.Add(ACTION_PENDING);
        }

        public static IList<CxlRejReasonEnum> values()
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
        /// Exact, case-sensitive name match; otherwise throws ArgumentException.
        /// </summary>
        public static CxlRejReasonEnum valueOf(string name)
        {
            foreach (CxlRejReasonEnum enumInstance in CxlRejReasonEnum.valueList)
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
