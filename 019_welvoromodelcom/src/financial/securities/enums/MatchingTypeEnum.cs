/*
 * Two-valued, class-based enum for the aggressor and aggressed sides of a match, parsed from a
 * code by FromString and from a name by valueOf.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace welvoro.model.com.financial.securities.enums
{

	public sealed class MatchingTypeEnum
	{
		public static readonly MatchingTypeEnum AGGRESSOR = new MatchingTypeEnum("AGGRESSOR", InnerEnum.AGGRESSOR);
		public static readonly MatchingTypeEnum AGGRESSED = new MatchingTypeEnum("AGGRESSED", InnerEnum.AGGRESSED);

		private static readonly IList<MatchingTypeEnum> valueList = new List<MatchingTypeEnum>();

		/// <summary>
		/// Runs after the two instances and the list initializer, so both exist when added;
		/// AGGRESSOR gets ordinal 0 and AGGRESSED 1.
		/// </summary>
		static MatchingTypeEnum()
		{
			valueList.Add(AGGRESSOR);
			valueList.Add(AGGRESSED);
		}

		public enum InnerEnum
		{
			AGGRESSOR,
			AGGRESSED
		}

		public readonly InnerEnum innerEnumValue;
		private readonly string nameValue;
		private readonly int ordinalValue;
		private static int nextOrdinal = 0;

		private MatchingTypeEnum(string name, InnerEnum innerEnum)
		{
			nameValue = name;
			ordinalValue = nextOrdinal++;
			innerEnumValue = innerEnum;
		}

		/// <summary>
		/// Only "1" yields AGGRESSOR; "2", "0" or "" all give AGGRESSED, and null throws on Equals.
		/// </summary>
		public static MatchingTypeEnum FromString(string val)
		{
			if (val.Equals("1"))
			{
				return AGGRESSOR;
			}
			return AGGRESSED;
		}

		public static IList<MatchingTypeEnum> values()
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
		/// Exact name match; anything else throws ArgumentException.
		/// </summary>
		public static MatchingTypeEnum valueOf(string name)
		{
			foreach (MatchingTypeEnum enumInstance in MatchingTypeEnum.valueList)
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
