/*
 * A serializable, fixed set of ten matching-algorithm kinds, picked from a single character by
 * SetAlgo rather than through a dictionary, with UNKNOWN as the catch-all. Field initializers
 * build the instances in declaration order, then the static constructor adds them to the value
 * list, so ordinals run from FIFO 0 to UNKNOWN 9.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace welvoro.model.com.financial.securities.enums{
	[Serializable] public sealed class MatchingAlgoEnum {

		public static readonly MatchingAlgoEnum FIFO = new MatchingAlgoEnum("FIFO", InnerEnum.FIFO);
		public static readonly MatchingAlgoEnum CONFIGURABLE = new MatchingAlgoEnum("CONFIGURABLE", InnerEnum.CONFIGURABLE);
		public static readonly MatchingAlgoEnum PRO_RATA = new MatchingAlgoEnum("PRO_RATA", InnerEnum.PRO_RATA);
		public static readonly MatchingAlgoEnum ALLOCATION = new MatchingAlgoEnum("ALLOCATION", InnerEnum.ALLOCATION);
		public static readonly MatchingAlgoEnum FIFO_LMM = new MatchingAlgoEnum("FIFO_LMM", InnerEnum.FIFO_LMM);
		public static readonly MatchingAlgoEnum THRESHOLD_PRO_RATA = new MatchingAlgoEnum("THRESHOLD_PRO_RATA", InnerEnum.THRESHOLD_PRO_RATA);
		public static readonly MatchingAlgoEnum FIFO_TOP_LMM = new MatchingAlgoEnum("FIFO_TOP_LMM", InnerEnum.FIFO_TOP_LMM);
		public static readonly MatchingAlgoEnum THRESHOLD_PRO_RATA_LMM = new MatchingAlgoEnum("THRESHOLD_PRO_RATA_LMM", InnerEnum.THRESHOLD_PRO_RATA_LMM);
		public static readonly MatchingAlgoEnum EURO_DOLLAR_OPTIONS = new MatchingAlgoEnum("EURO_DOLLAR_OPTIONS", InnerEnum.EURO_DOLLAR_OPTIONS);
		public static readonly MatchingAlgoEnum UNKNOWN = new MatchingAlgoEnum("UNKNOWN", InnerEnum.UNKNOWN);

		/// <summary>
		/// Declared after the instances, so it stays empty until the static constructor adds them.
		/// </summary>
		private static readonly IList<MatchingAlgoEnum> valueList = new List<MatchingAlgoEnum>();

        public enum InnerEnum
		{
			FIFO,
			CONFIGURABLE,
			PRO_RATA,
			ALLOCATION,
			FIFO_LMM,
			THRESHOLD_PRO_RATA,
			FIFO_TOP_LMM,
			THRESHOLD_PRO_RATA_LMM,
			EURO_DOLLAR_OPTIONS,
			UNKNOWN
		}

		public readonly InnerEnum innerEnumValue;
		private readonly string nameValue;
		private readonly int ordinalValue;
		private static int nextOrdinal = 0;

		private MatchingAlgoEnum(string name, InnerEnum innerEnum)
		{
			nameValue = name;
			ordinalValue = nextOrdinal++;
			innerEnumValue = innerEnum;
		}

		/// <summary>
		/// Matching on the char is case-sensitive: 'F' gives FIFO, but 'f' falls to the default and
		/// returns UNKNOWN, as does any letter without a case, such as 'B'. It never returns null.
		/// </summary>
		public static MatchingAlgoEnum SetAlgo(char c)
		{
			switch (c)
			{
			case 'F':
				return FIFO;
			case 'K':
				return CONFIGURABLE;
			case 'C':
				return PRO_RATA;
			case 'A':
				return ALLOCATION;
			case 'T':
				return FIFO_LMM;
			case 'O':
				return THRESHOLD_PRO_RATA;
			case 'S':
				return FIFO_TOP_LMM;
			case 'Q':
				return THRESHOLD_PRO_RATA_LMM;
			case 'Y':
				return EURO_DOLLAR_OPTIONS;
			// UNKNOWN has no letter of its own, so it is reached only here.
			default:
				return UNKNOWN;

			}
		}
		static MatchingAlgoEnum()
		{
			valueList.Add(FIFO);
			valueList.Add(CONFIGURABLE);
			valueList.Add(PRO_RATA);
			valueList.Add(ALLOCATION);
			valueList.Add(FIFO_LMM);
			valueList.Add(THRESHOLD_PRO_RATA);
			valueList.Add(FIFO_TOP_LMM);
			valueList.Add(THRESHOLD_PRO_RATA_LMM);
			valueList.Add(EURO_DOLLAR_OPTIONS);
			valueList.Add(UNKNOWN);
		}

		/// <summary>
		/// Hands out the shared list itself, with the ten entries in declaration order.
		/// </summary>
		public static IList<MatchingAlgoEnum> values()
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
		/// Names are the upper-case identifiers, e.g. "PRO_RATA"; no match throws
		/// ArgumentException.
		/// </summary>
		public static MatchingAlgoEnum valueOf(string name)
		{
			foreach (MatchingAlgoEnum enumInstance in MatchingAlgoEnum.valueList)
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
