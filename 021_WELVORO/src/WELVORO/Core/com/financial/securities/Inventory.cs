/*
 * Keeps account totals (cash, long value, short value and closed P&L) across the registered
 * instruments. InitializeAccount must run first, or InstrumentTraded does nothing. Each trade
 * report first reverses the market value last booked for that instrument, then books the
 * position's new size × average price. Open P&L and buying power are computed on demand from the
 * current order books.
 */
using System.Collections.Generic;
using System.Linq;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.securities;

namespace welvoro.core.com.financial.securities {
	public class Inventory : IInventory {
		private double _longPowerAdj = 1;
		private double _shortPowerAdj = 1;

		private Dictionary<IInstrument, (IInstrumentInfo, AMPosition)> _infoPoses;
		private Dictionary<IInstrument, double> _lastMarketValue;

		public bool IsInitialized { get; private set; }
		public string AccountDenomination { get; private set; }
		public double LongMarginReq { get; private set; }
		public double ShortMarginReq { get; private set; }

		public double CashValue { get; private set; }
		public double LongValue { get; private set; }
		public double ShortValue { get; private set; }

		public double ClosedPL { get; private set; }

		public double AccountValue => CashValue + LongValue + ShortValue + OpenPL;

		/// <summary>
		/// Sums each position's open P&amp;L against its own InstrumentInfo's current order book.
		/// </summary>
		public double OpenPL => _infoPoses.Values.Sum(b => b.Item2.OpenPL(b.Item1.OrderBook));
		/// <summary>
		/// For example, buyMarginReq 0.5 gives _longPowerAdj 0.5, so cash 1000 with nothing held
		/// gives buying power 2000.
		/// </summary>
		public double BuyingPower => (CashValue + LongValue * _longPowerAdj + ShortValue * _shortPowerAdj) / LongMarginReq;

		public double ShortingPower => (CashValue + LongValue * _longPowerAdj + ShortValue * _shortPowerAdj) / ShortMarginReq;

		public Inventory() {
			_infoPoses = new Dictionary<IInstrument, (IInstrumentInfo, AMPosition)>();
			_lastMarketValue = new Dictionary<IInstrument, double>();
		}

		public void InitializeAccount(double initialCashValue,
			string accountDenomination = "USD", double buyMarginReq = 1, double shortMarginReq = 1) {
			CashValue = initialCashValue;
			LongValue = 0;
			ShortValue = 0;
			ClosedPL = 0;
			AccountDenomination = accountDenomination;
			LongMarginReq = buyMarginReq;
			ShortMarginReq = shortMarginReq;
			// With the defaults of 1 the long adjustment is 0 and the short adjustment is 2.
			_longPowerAdj = 1 - buyMarginReq;
			_shortPowerAdj = 1 + shortMarginReq;
			IsInitialized = true;
		}

		public void AddInstrument(IInstrumentInfo info, IInstrument inst, AMPosition position) {
			// Dictionary.Add throws ArgumentException if the instrument is already registered.
			_lastMarketValue.Add(inst, 0);
			_infoPoses.Add(inst,(info, position));
		}

		public void InstrumentTraded(IInstrument inst) {
			if (!IsInitialized) {
				return;
			}
			
			
			(IInstrumentInfo, AMPosition) pair = _infoPoses[inst];

			//// update pL
			double pl = pair.Item2.LastClosedPLChange;
			ClosedPL += pl;
			CashValue += pl;

			// update marketValues
			double lastMarketValue = _lastMarketValue[inst];
			// For example, a previous long of 500 moves 500 from LongValue back to cash. A new
			// value of 600 then moves 600 from cash into LongValue.
			if (lastMarketValue > 0)
			{
				LongValue -= lastMarketValue;
				CashValue += lastMarketValue;
			}
			else if (lastMarketValue < 0)
			{
				// A previous short of -300 raises ShortValue by 300 and lowers cash by 300. A new
				// short of -400 later lowers ShortValue by 400 and raises cash by 400.
				ShortValue -= lastMarketValue;
				CashValue += lastMarketValue;
			}

			double newValue = pair.Item2.PositionSize * pair.Item2.AveragePrice;
			if (newValue > 0)
			{
				LongValue += newValue;
				CashValue -= newValue;
			}
			else if (newValue < 0)
			{
				ShortValue += newValue;
				CashValue -= newValue;
			}

			_lastMarketValue[inst] = newValue;
		}
	}
}
