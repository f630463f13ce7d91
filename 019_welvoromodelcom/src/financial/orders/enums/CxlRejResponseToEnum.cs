/*
 * Class-based enum of two cancel-reject response kinds, each instance carrying its name, a
 * creation-order ordinal and an InnerEnum twin; FromString maps wire codes and valueOf maps names.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace welvoro.model.com.financial.orders.enums{

    public sealed class CxlRejResponseToEnum {
		public static readonly CxlRejResponseToEnum ORDER_CANCEL_REJECT = new CxlRejResponseToEnum("ORDER_CANCEL_REJECT", InnerEnum.ORDER_CANCEL_REJECT);
		public static readonly CxlRejResponseToEnum ORDER_REPLACE_REJECT = new CxlRejResponseToEnum("ORDER_REPLACE_REJECT", InnerEnum.ORDER_REPLACE_REJECT);

		private static readonly IList<CxlRejResponseToEnum> valueList = new List<CxlRejResponseToEnum>();

		/// <summary>
		/// Runs after all static field initializers, including valueList, so the list exists before
		/// the two instances are added.
		/// </summary>
		static CxlRejResponseToEnum()
		{
			valueList.Add(ORDER_CANCEL_REJECT);
			valueList.Add(ORDER_REPLACE_REJECT);
		}

        public enum InnerEnum {
			ORDER_CANCEL_REJECT,
			ORDER_REPLACE_REJECT
		}

		public readonly InnerEnum innerEnumValue;
		private readonly string nameValue;
		private readonly int ordinalValue;
		private static int nextOrdinal = 0;

		private CxlRejResponseToEnum(string name, InnerEnum innerEnum)
		{
			nameValue = name;
			ordinalValue = nextOrdinal++;
			innerEnumValue = innerEnum;
		}

		/// <summary>
		/// "1" maps to ORDER_CANCEL_REJECT and "2" to ORDER_REPLACE_REJECT; anything else, e.g.
		/// "3", also yields ORDER_CANCEL_REJECT.
		/// </summary>
		public static CxlRejResponseToEnum FromString(string val){
			if(val.Equals("1")){
				return ORDER_CANCEL_REJECT;
			}else if(val.Equals("2")){
				return ORDER_REPLACE_REJECT;
			}
			return ORDER_CANCEL_REJECT;
		}

		/// <summary>
		/// Returns the shared list itself, so every caller sees the same instance and order.
		/// </summary>
		public static IList<CxlRejResponseToEnum> values()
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

		public static CxlRejResponseToEnum valueOf(string name)
		{
			foreach (CxlRejResponseToEnum enumInstance in CxlRejResponseToEnum.valueList)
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
