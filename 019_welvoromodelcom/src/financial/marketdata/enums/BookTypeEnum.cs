/*
 * Defines four book types as singleton objects, each with a display name, an ordinal fixed by
 * declaration order and a matching InnerEnum value for switch statements. The static constructor
 * fills the list behind values(), and valueOf walks that same list, so a lookup can only return
 * one of the four instances.
 */
namespace welvoro.model.com.financial.marketdata.enums
{
    public sealed class BookTypeEnum
    {
        public static readonly BookTypeEnum Implied = new BookTypeEnum("IMPLIED", InnerEnum.Implied);
        public static readonly BookTypeEnum Regular = new BookTypeEnum("REGULAR", InnerEnum.Regular);
        public static readonly BookTypeEnum Merged = new BookTypeEnum("MERGED", InnerEnum.Merged);
        public static readonly BookTypeEnum Unknown = new BookTypeEnum("UNKNOWN", InnerEnum.Unknown);
        private static readonly System.Collections.Generic.IList<BookTypeEnum> valueList = new System.Collections.Generic.List<BookTypeEnum>();

        public enum InnerEnum
        {
            Implied,
            Regular,
            Merged,
            Unknown
        }

        public readonly InnerEnum innerEnumValue;
        private readonly string nameValue;
        private readonly int ordinalValue;
        /// <summary>
        /// Static initializers run in textual order, so the four instances above take ordinals 0 to
        /// 3 from this field's default value before its own initializer sets it back to 0.
        /// </summary>
        private static int nextOrdinal = 0;

        static BookTypeEnum()
        {
            valueList.Add(Implied);
            valueList.Add(Regular);
            valueList.Add(Merged);
            valueList.Add(Unknown);
        }

        private BookTypeEnum(string name, InnerEnum innerEnum)
        {
            this.nameValue = name;
            ordinalValue = nextOrdinal++;
            this.innerEnumValue = innerEnum;
        }

        public static System.Collections.Generic.IList<BookTypeEnum> values()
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
        /// Matches the upper-case name exactly, so "MERGED" returns Merged but the field spelling
        /// "Merged" throws ArgumentException carrying the given name.
        /// </summary>
        public static BookTypeEnum valueOf(string name)
        {
            foreach (BookTypeEnum enumInstance in BookTypeEnum.valueList)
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
