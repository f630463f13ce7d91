/*
 * Holds short-sale locate data for one security: quantities, borrow flag, rebate rate and last
 * update.
 */
using System;
using welvoro.model.com.financial.securities;

namespace welvoro.core.com.financial.securities {
	[Serializable]
	public class Locates : ILocates {
		public long CumShortQty { get; set; }
		public long LocateQty { get; set; }
		public bool EasyToBorrow { get; set; }
		public string SecID { get; set; }
		public double RebateRate { get; set; }
		public long LastUpdate { get; set; }
	}
}
