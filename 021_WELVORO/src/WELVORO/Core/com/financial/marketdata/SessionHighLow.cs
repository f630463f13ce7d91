/*
 * Pairs a high or low kind with its price; both are set at construction and remain settable
 * afterwards.
 */
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.marketdata.enums;


namespace welvoro.core.com.financial.marketdata
{
	[System.Serializable]
	public class SessionHighLow : ISessionHighLow
	{

		public SessionHighLow(HighLowType type, double price)
		{
			Type = type;
			Price = price;
		}

		public HighLowType Type
		{
			get;set;
		}


		public double Price
		{
			get;set;
		}
	}
}
