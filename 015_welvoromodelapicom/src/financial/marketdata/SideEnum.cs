/*
 * Builds an enum-like sealed class with three fixed instances. Each instance holds a name, an
 * ordinal in creation order and an InnerEnum value; values, valueOf and FromString look instances
 * up.
 */
using System;
using System.Collections.Generic;

namespace welvoro.model.api.com.financial.marketdata
{
	public sealed class SideEnum
	{

		public static readonly SideEnum BUY = new SideEnum("BUY", InnerEnum.BUY);
		public static readonly SideEnum SELL = new SideEnum("SELL", InnerEnum.SELL);
		public static readonly SideEnum SHORT = new SideEnum("SHORT", InnerEnum.SHORT);

		/// <summary>
		/// Static field initializers run in textual order before the static constructor, so BUY,
		/// SELL and SHORT already exist when the constructor adds them here.
		/// </summary>
		private static readonly IList<SideEnum> valueList = new List<SideEnum>();

		static SideEnum()
		{
			valueList.Add(BUY);
			valueList.Add(SELL);
			valueList.Add(SHORT);
		}

        public enum InnerEnum
		{
			BUY,
			SELL,
			SHORT
		}

		public readonly InnerEnum innerEnumValue;
		private readonly string nameValue;
		private readonly int ordinalValue;
		/// <summary>
		/// This initializer runs after the three instances are built. The ordinals are still 0, 1
		/// and 2, because the field already defaults to zero before the initializer runs.
		/// </summary>
		private static int nextOrdinal = 0;

		private SideEnum(string name, InnerEnum innerEnum)
		{
			nameValue = name;
			ordinalValue = nextOrdinal++;
			innerEnumValue = innerEnum;
		}

		public static SideEnum FromString(string val)
		{

			// Maps "2" to SELL and "5" to SHORT. Any other string gives BUY, and a null string
			// throws.
			if (val.Equals("2"))
			{
				return SELL;
			}
			else if (val.Equals("5"))
			{
				return SHORT;
			}
			else
			{
				return BUY;
			}
		}

		public static IList<SideEnum> values()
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

		public static SideEnum valueOf(string name)
		{
			foreach (SideEnum enumInstance in valueList)
			{
				if (enumInstance.nameValue == name)
				{
					return enumInstance;
				}
			}
			// The name match is exact and case-sensitive, so "buy" throws ArgumentException.
			throw new System.ArgumentException(name);
		}
	}

}
