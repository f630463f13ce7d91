/*
 * A fixed set of four execution transaction kinds, modelled as a sealed class with private
 * construction, so only the static instances exist and reference comparison identifies them.
 * Ordinals follow declaration order, from NEW 0 through STATUS 3.
 */
using System;
using System.Collections;
using System.Collections.Generic;


namespace welvoro.model.com.financial.orders.enums{

    public sealed class ExecTransTypeEnum {
		public static readonly ExecTransTypeEnum NEW = new ExecTransTypeEnum("NEW", InnerEnum.NEW);
		public static readonly ExecTransTypeEnum CANCEL = new ExecTransTypeEnum("CANCEL", InnerEnum.CANCEL);
		public static readonly ExecTransTypeEnum CORRECT = new ExecTransTypeEnum("CORRECT", InnerEnum.CORRECT);
		public static readonly ExecTransTypeEnum STATUS = new ExecTransTypeEnum("STATUS", InnerEnum.STATUS);

		private static readonly IList<ExecTransTypeEnum> valueList = new List<ExecTransTypeEnum>();

		static ExecTransTypeEnum()
		{
			valueList.Add(NEW);
			valueList.Add(CANCEL);
			valueList.Add(CORRECT);
			valueList.Add(STATUS);
		}

        public enum InnerEnum {
			NEW,
			CANCEL,
			CORRECT,
			STATUS
		}

		public readonly InnerEnum innerEnumValue;
		private readonly string nameValue;
		private readonly int ordinalValue;
		/// <summary>
		/// Declared after the instances, so they increment its default 0 before this initializer
		/// resets it to 0.
		/// </summary>
		private static int nextOrdinal = 0;

		private ExecTransTypeEnum(string name, InnerEnum innerEnum)
		{
			nameValue = name;
			ordinalValue = nextOrdinal++;
			innerEnumValue = innerEnum;
		}

		/// <summary>
		/// Codes "0", "1" and "2" pick NEW, CANCEL and CORRECT; every other string, such as "3" or
		/// "", returns STATUS.
		/// </summary>
		public static ExecTransTypeEnum FromString(string val){
			if(val.Equals("0")){
				return NEW;
			}else if(val.Equals("1")){
				return CANCEL;
			}else if(val.Equals("2")){
				return CORRECT;
			}
			return STATUS;
		}

		public static IList<ExecTransTypeEnum> values()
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
		/// Linear, case-sensitive match on the stored name: "NEW" succeeds, "New" throws
		/// ArgumentException.
		/// </summary>
		public static ExecTransTypeEnum valueOf(string name)
		{
			foreach (ExecTransTypeEnum enumInstance in ExecTransTypeEnum.valueList)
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
