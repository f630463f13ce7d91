/*
 * Maps single-character execution codes to fifteen fixed ExecTypeEnum instances. The static
 * constructor fills a code dictionary and the value list after the field initializers have built
 * the instances, and FromString reads the dictionary through GetValueOrNull. InnerEnum carries
 * more names than there are instances, and its numbers are declaration positions, not wire codes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using welvoro.model.api;


namespace welvoro.model.com.financial.orders.enums
{
    public sealed class ExecTypeEnum
    {
        public static readonly ExecTypeEnum NEW = new ExecTypeEnum("NEW", InnerEnum.NEW);
        public static readonly ExecTypeEnum PARTIAL_FILL = new ExecTypeEnum("PARTIAL_FILL", InnerEnum.PARTIAL_FILL);
        public static readonly ExecTypeEnum FILL = new ExecTypeEnum("FILL", InnerEnum.FILL);
        public static readonly ExecTypeEnum CANCEL = new ExecTypeEnum("CANCEL", InnerEnum.CANCEL);
        public static readonly ExecTypeEnum REPLACE = new ExecTypeEnum("REPLACE", InnerEnum.REPLACE);
        public static readonly ExecTypeEnum PENDING_CANCELED = new ExecTypeEnum("PENDING_CANCELED", InnerEnum.PENDING_CANCELED);
        public static readonly ExecTypeEnum REJECTED = new ExecTypeEnum("REJECTED", InnerEnum.REJECTED);
        public static readonly ExecTypeEnum PENDING_NEW = new ExecTypeEnum("PENDING_NEW", InnerEnum.PENDING_NEW);
        public static readonly ExecTypeEnum EXPIRED = new ExecTypeEnum("EXPIRED", InnerEnum.EXPIRED);
        public static readonly ExecTypeEnum RESTATED = new ExecTypeEnum("RESTATED", InnerEnum.RESTATED);
        public static readonly ExecTypeEnum PENDING_REPLACE = new ExecTypeEnum("PENDING_REPLACE", InnerEnum.PENDING_REPLACE);
        public static readonly ExecTypeEnum TRADE = new ExecTypeEnum("TRADE", InnerEnum.TRADE);
        public static readonly ExecTypeEnum TRADE_CORRECTED = new ExecTypeEnum("TRADE_CORRECTED", InnerEnum.TRADE_CORRECTED);
        public static readonly ExecTypeEnum TRADE_CANCELLED = new ExecTypeEnum("TRADE_CANCELLED", InnerEnum.TRADE_CANCELLED);
        public static readonly ExecTypeEnum STATUS = new ExecTypeEnum("STATUS", InnerEnum.STATUS);

        private static readonly IList<ExecTypeEnum> valueList = new List<ExecTypeEnum>();

        public enum InnerEnum
        {
            NEW,
            PARTIAL_FILL,
            FILL,
            CANCEL,
            REPLACE,
            PENDING_CANCELED,
            REJECTED,
            PENDING_NEW,
            EXPIRED,
            RESTATED,
            PENDING_REPLACE,
            TRADE,
            TRADE_CORRECTED,
            TRADE_CANCELLED,
            STATUS,
            /// <summary>
            /// These four have no wrapper instance, so FromString, valueOf and values never yield
            /// them.
            /// </summary>
            REPLACED,
            CALCULATED,
            STOPPED,
            UNKNOWN,
            // The names the market reads the acknowledgements under
            CANCELED = CANCEL,
            /// <summary>
            /// Each alias shares its target's number, e.g. PENDING_CANCEL and PENDING_CANCELED are
            /// both 5 and CANCELED and CANCEL are both 3, so switch cases on both names of a pair
            /// would not compile.
            /// </summary>
            PENDING_CANCEL = PENDING_CANCELED,
            ORDER_STATUS = STATUS
        }

        public readonly InnerEnum innerEnumValue;
        private readonly string nameValue;
        private readonly int ordinalValue;
        private static int nextOrdinal = 0;

        /// <summary>
        /// Keyed by the string code and filled only in the static constructor, since this
        /// initializer runs after the instances and before that constructor.
        /// </summary>
        private static IDictionary<string, ExecTypeEnum> ExecCodeToEnum =
                new Dictionary<string, ExecTypeEnum>();


        private ExecTypeEnum(string name, InnerEnum innerEnum)
        {
            nameValue = name;
            ordinalValue = nextOrdinal++;
            innerEnumValue = innerEnum;
        }

        static ExecTypeEnum()
        {
            ExecCodeToEnum["0"] = NEW;
            ExecCodeToEnum["1"] = PARTIAL_FILL;
            ExecCodeToEnum["2"] = FILL;
            // There is no entry for "3" or "7", so those codes look up to null. Here "4" reaches
            // CANCEL, whose InnerEnum value is 3, so the code and the inner number differ.
            ExecCodeToEnum["4"] = CANCEL;
            ExecCodeToEnum["5"] = REPLACE;
            ExecCodeToEnum["6"] = PENDING_CANCELED;
            ExecCodeToEnum["8"] = REJECTED;
            // Letter codes are case-sensitive string keys, so "a" is not found and gives null.
            ExecCodeToEnum["A"] = PENDING_NEW;
            ExecCodeToEnum["C"] = EXPIRED;
            ExecCodeToEnum["D"] = RESTATED;
            ExecCodeToEnum["E"] = PENDING_REPLACE;
            ExecCodeToEnum["F"] = TRADE;
            ExecCodeToEnum["G"] = TRADE_CORRECTED;
            ExecCodeToEnum["H"] = TRADE_CANCELLED;
            ExecCodeToEnum["I"] = STATUS;

            valueList.Add(NEW);
            valueList.Add(PARTIAL_FILL);
            valueList.Add(FILL);
            valueList.Add(CANCEL);
            valueList.Add(REPLACE);
            valueList.Add(PENDING_CANCELED);
            valueList.Add(REJECTED);
            valueList.Add(PENDING_NEW);
            valueList.Add(EXPIRED);
            valueList.Add(RESTATED);
            valueList.Add(PENDING_REPLACE);
            valueList.Add(TRADE);
            valueList.Add(TRADE_CORRECTED);
            valueList.Add(TRADE_CANCELLED);
            valueList.Add(STATUS);
        }

        /// <summary>
        /// Returns null for any code not among the fifteen keys, for example "B"; a null val throws
        /// ArgumentNullException inside Dictionary.TryGetValue.
        /// </summary>
        public static ExecTypeEnum FromString(string val)
        {
            return ExecCodeToEnum.GetValueOrNull(val);
        }


        public static IList<ExecTypeEnum> values()
        {
            return valueList;
        }

        /// <summary>
        /// Creation order gives 0 to NEW through 14 to STATUS, matching the InnerEnum numbers for
        /// those fifteen.
        /// </summary>
        public int ordinal()
        {
            return ordinalValue;
        }

        public override string ToString()
        {
            return nameValue;
        }

        /// <summary>
        /// Only the fifteen wrapper names match; alias names such as "CANCELED" throw
        /// ArgumentException.
        /// </summary>
        public static ExecTypeEnum valueOf(string name)
        {
            foreach (ExecTypeEnum enumInstance in ExecTypeEnum.valueList)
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
