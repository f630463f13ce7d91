/*
 * Holds one leg of a multi-leg security: its leg ID, ratio quantity and side.
 */
using System;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.financial.securities;

namespace welvoro.core.com.financial.securities {
	[Serializable]
	public class LegSecurityDef : ILegSecurityDef {
		public string LegSecurityID { get; set; }
		public double LegRatioQty { get; set; }
		public SideEnum LegSide { get; set; }
	}
}
