/*
 * A security status message: a request ID, an instrument and a trading status, plus instrument
 * fields.
 */
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.securities.enums;

namespace welvoro.model.com.financial.securities
{
	public interface ISecurityStatus
	{
		#region Properties

		string SecurityStatusReqID { get; set; }

		IInstrument Instrument { get; set; }

		SecurityTradingStatusEnum SecurityTradingStatus { get; set; }

		/// <summary>
		/// These instrument fields are set-only, so through this interface they can be written but
		/// never read.
		/// </summary>
		string Symbol { set; }

		string SecurityExchange { set; }

		string MaturityMonthYear { set; }

		string MaturityDay { set; }

		string PutOrCall { set; }

		string StrikePrice { set; }

		#endregion
	}
}
