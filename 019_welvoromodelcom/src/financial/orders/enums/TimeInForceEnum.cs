/*
 * Defines eight time-in-force values as serializable singleton objects with a display name, an
 * ordinal and an InnerEnum value, and maps one-character codes onto them. The static constructor
 * fills the code dictionary and the ordered values() list. FromString resolves codes, valueOf
 * resolves display names, and IsDelayed tests two of the instances by reference.
 */
using System.Collections.Generic;

namespace welvoro.model.com.financial.orders.enums
{
    [System.Serializable]
    public sealed class TimeInForceEnum
    {
        /// <summary>
        /// Display names use upper case with underscores while the fields use Pascal case:
        /// GoodTillCancel prints as "GOOD_TILL_CANCEL", and valueOf needs that text, not
        /// "GoodTillCancel".
        /// </summary>
        public static readonly TimeInForceEnum Day = new TimeInForceEnum("DAY", InnerEnum.Day);
        public static readonly TimeInForceEnum GoodTillCancel = new TimeInForceEnum("GOOD_TILL_CANCEL", InnerEnum.GoodTillCancel);
        public static readonly TimeInForceEnum Open = new TimeInForceEnum("OPEN", InnerEnum.Open);
        public static readonly TimeInForceEnum ImmediateOrCancel = new TimeInForceEnum("IMMEDIATE_OR_CANCEL", InnerEnum.ImmediateOrCancel);
        public static readonly TimeInForceEnum FillOrKill = new TimeInForceEnum("FILL_OR_KILL", InnerEnum.FillOrKill);
        public static readonly TimeInForceEnum GoodTillDate = new TimeInForceEnum("GOOD_TILL_DATE", InnerEnum.GoodTillDate);
        public static readonly TimeInForceEnum Close = new TimeInForceEnum("CLOSE", InnerEnum.Close);
        public static readonly TimeInForceEnum Seconds = new TimeInForceEnum("SECONDS", InnerEnum.Seconds);
        private static readonly System.Collections.Generic.IList<TimeInForceEnum> valueList = new System.Collections.Generic.List<TimeInForceEnum>();

        public enum InnerEnum
        {
            Day,
            GoodTillCancel,
            Open,
            ImmediateOrCancel,
            FillOrKill,
            GoodTillDate,
            Close,
            Seconds
        }

        public readonly InnerEnum InnerEnumValue;
        private readonly string _nameValue;
        private readonly int _ordinalValue;
        /// <summary>
        /// Its initializer runs after the eight instance fields above, so it is set back to 0 only
        /// once they have taken ordinals 0 to 7.
        /// </summary>
        private static int _nextOrdinal = 0;

        static System.Collections.Generic.IDictionary<string, TimeInForceEnum> TimeInForceToEnum = new System.Collections.Generic.Dictionary<string, TimeInForceEnum>(); //use string, because using char is different than using string in other languages

        static TimeInForceEnum()
        {
            TimeInForceToEnum["0"] = Day;
            TimeInForceToEnum["1"] = GoodTillCancel;
            TimeInForceToEnum["2"] = Open;
            TimeInForceToEnum["3"] = ImmediateOrCancel;
            TimeInForceToEnum["4"] = FillOrKill;
            // Code "5" has no entry, so codes stop matching ordinals after "4": "6" is
            // GoodTillDate (ordinal 5), "7" is Close (ordinal 6) and "X" is Seconds (ordinal 7).
            TimeInForceToEnum["6"] = GoodTillDate;
            TimeInForceToEnum["7"] = Close;
            TimeInForceToEnum["X"] = Seconds;

            valueList.Add(Day);
            valueList.Add(GoodTillCancel);
            valueList.Add(Open);
            valueList.Add(ImmediateOrCancel);
            valueList.Add(FillOrKill);
            valueList.Add(GoodTillDate);
            valueList.Add(Close);
            valueList.Add(Seconds);
        }

        public static TimeInForceEnum FromString(string val)
        {
            // Takes a code, not a display name; the helper looks it up among the eight keys set
            // above, for example "3" for ImmediateOrCancel.
            return System.HashMapHelperClass.GetValueOrNull(TimeInForceToEnum, val);
        }

        /// <summary>
        /// Compares references, which works because each value exists as one shared instance.
        /// Returns true only for Open and Close, and a null argument returns false rather than
        /// throwing.
        /// </summary>
        public static bool IsDelayed(TimeInForceEnum TIF)
        {
            if (TIF == Open || TIF == Close)
                return true;
            return false;
        }

        private TimeInForceEnum(string name, InnerEnum innerEnum)
        {
            _nameValue = name;
            _ordinalValue = _nextOrdinal++;
            this.InnerEnumValue = innerEnum;
        }

        public static System.Collections.Generic.IList<TimeInForceEnum> values()
        {
            return valueList;
        }

        public int ordinal()
        {
            return _ordinalValue;
        }

        public override string ToString()
        {
            return _nameValue;
        }

        /// <summary>
        /// Scans in ordinal order using case-sensitive equality; an unknown name, or a code such as
        /// "0", throws ArgumentException with the input as its message.
        /// </summary>
        public static TimeInForceEnum valueOf(string name)
        {
            foreach (TimeInForceEnum enumInstance in TimeInForceEnum.valueList)
            {
                if (enumInstance._nameValue == name)
                {
                    return enumInstance;
                }
            }
            throw new System.ArgumentException(name);
        }
    }
}
