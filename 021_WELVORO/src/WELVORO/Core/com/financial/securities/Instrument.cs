/*
 * Describes one tradable instrument: its identifying strings, tick arithmetic, trading hours,
 * currency and latency settings. A FungibleAsset is built lazily from Symbol or SecurityDesc, and
 * its market number is taken from the last "@" part of SecurityExchange. Equality treats a string
 * field that is null on either side as matching anything. Ordering compares the fields in a fixed
 * priority. The hash comes from UniqueId, which defaults to ToString and is cached together with
 * _hashId until ResetUniqueAndHash clears both; the InstrumentType setter calls it.
 */
using System;
using System.Text;
using welvoro.model.api.com.config.latency;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.financial.securities.enums;
using welvoro.model.com.financial.securities.enums;
using welvoro.model.com.market;

namespace welvoro.core.com.financial.securities {
	[Serializable]
	public class Instrument : IInstrument, IComparable<IInstrument> {
		private bool _secDefInitialized;
		private static double DefaultTicks = 0.01;

		private IFungibleAsset? _fungibleAsset;

		private IMarket? _market;

		private string _symbol;
		private string _securityExchange;
		private string? _maturityMonthYear;
		private string? _maturityDay;
		private string? _putOrCall;
		private string? _strikePrice;
		private string? _optAttribute;
		private string? _securityAltId;
		private string? _marketName;
		private string? _securityDesc;
		private string? _uniqueId;
		private string? _tickGetterName;
		/// <summary>
		/// Not serialized, so after deserialization it is null and GetHashCode rebuilds it from
		/// UniqueId on first use.
		/// </summary>
		[NonSerialized] private string? _hashId;
		private AMTradingHours _tradingHours = new TradingHours();
		/// <summary>
		/// Tick size and tick value both start at 0.01, so PointValue is 1 until one of them is
		/// set.
		/// </summary>
		private double _tickSize = DefaultTicks;
		private double _tickValue = DefaultTicks;
		private int _tickPrecision = 6;
		private InstrumentTypeEnum _instrumentType;
		private double _currencyValue = 1;
		private string? _currency;
		private double _mvMarketDepth;
		private string? _cusip;
		private string? _securityType;

		private AMLatencySettings _instLatency;

		public Instrument() { }

		public AMTradingHours TradingHours {
			get => _tradingHours;
			set => _tradingHours = value;
		}

		public IFungibleAsset FungibleAsset {
			get {
				// The asset is created on first read, so MatchingMarketID reads and writes also
				// trigger creation.
				if (_fungibleAsset == null) {
					InstantiateFungibleAsset();
				}

				return (IFungibleAsset)_fungibleAsset;
			}
			set => _fungibleAsset = value;
		}

		private void InstantiateFungibleAsset() {
			string? symbol = Symbol;
			string? secDesc = SecurityDesc;
			// With no SecurityDesc the asset is the Symbol typed FUTURE; otherwise it is the
			// SecurityDesc typed OPTIONCONTRACT.
			if (SecurityDesc == null) {
				_fungibleAsset = new FungibleAsset(symbol, AssetType.FUTURE);
			} else {
				_fungibleAsset = new FungibleAsset(secDesc, AssetType.OPTIONCONTRACT);
			}


			if (_securityExchange == null) {
				this._fungibleAsset.MatchingMarketID = -1;
				return;
			}

			// For example, "CME@7" splits to ["CME","7"] and gives 7, and "A@B@12" gives 12 from
			// its last part. "CME" alone gives -1, and a last part that is not an integer makes
			// int.Parse throw FormatException.
			string[] s = _securityExchange.Split('@');
			this._fungibleAsset.MatchingMarketID = s.Length > 1 ? int.Parse(s[^1]) : -1;
		}

		public object? Market {
			get => _market;
			set {
				// Any value that is not an IMarket makes the cast throw. A null market leaves the
				// previous MarketName in place.
				_market = (IMarket)value;
				if (_market != null) {
					_marketName = _market.Name;
				}
			}
		}

		public string Symbol {
			get => _symbol;
			set => _symbol = value;
		}

		public string SecurityExchange {
			get => _securityExchange;
			set => _securityExchange = value;
		}

		public int MatchingMarketID {
			get => FungibleAsset.MatchingMarketID;
			set => FungibleAsset.MatchingMarketID = value;
		}

		public string? MaturityMonthYear {
			get => _maturityMonthYear;
			set => _maturityMonthYear = value;
		}

		public string? MaturityDay {
			get => _maturityDay;
			set => _maturityDay = value;
		}

		public string? PutOrCall {
			get => _putOrCall;
			set => _putOrCall = value;
		}

		public string? StrikePrice {
			get => _strikePrice;
			set => _strikePrice = value;
		}

		public string? OptAttribute {
			get => _optAttribute;
			set => _optAttribute = value;
		}

		public string? SecurityAltId {
			get => _securityAltId;
			set => _securityAltId = value;
		}

		public string? MarketName {
			get => _marketName;
			set => _marketName = value;
		}

		public string? SecurityDesc {
			get => _securityDesc;
			set => _securityDesc = value;
		}
		
		public string? SecurityType {
			get => _securityType;
			set => _securityType = value;
		}

		public string UniqueId {
			// The first read caches the ToString result, so later changes to Symbol or
			// SecurityExchange don't show until ResetUniqueAndHash runs.
			get => _uniqueId ??= ToString();
			set => _uniqueId = value;
		}

		public string? TickGetterName {
			get => _tickGetterName;
			set => _tickGetterName = value;
		}

		public double TickSize {
			get => _tickSize;
			set => _tickSize = value;
		}

		public double TickValue {
			get => _tickValue;
			set => _tickValue = value;
		}

		public double PointValue {
			// For example, a tick value of 12.5 and a tick size of 0.25 give a point value of 50.
			get => _tickValue / _tickSize;
		}

		public int TickPrecision {
			get => _tickPrecision;
			set => _tickPrecision = value;
		}

		public string? Currency {
			get => _currency;
			set => _currency = value;
		}

		public double CurrencyValue {
			get => _currencyValue;
			set => _currencyValue = value;
		}

		public double MVMarketDepth {
			get => _mvMarketDepth;
			set => _mvMarketDepth = value;
		}

		public string? CUSIP {
			get => _cusip;
			set => _cusip = value;
		}

		public long ConvertPriceToTicks(double price) {
			// Math.Round defaults to rounding half to even, so with tick 0.25 a price of 100.13
			// gives 400.52 and rounds to 401, while 100.125 gives exactly 400.5 and rounds to 400.
			return (long)Math.Round(price / TickSize);
		}

		public long ConvertPriceToTicksFloor(double price) {
			// With tick 0.25 a price of 100.13 floors to 400 ticks, while the ceiling variant
			// below gives 401.
			return (long)Math.Floor(price / TickSize);
		}

		public long ConvertPriceToTicksCeil(double price) {
			return (long)Math.Ceiling(price / TickSize);
		}

		public double ConvertTicksToPrice(double ticks) {
			// Rounding to TickPrecision (6 by default) strips float noise: 401 ticks × 0.25 gives
			// 100.25.
			return Math.Round(ticks * TickSize, TickPrecision);
		}


		/// <summary>
		/// Rebuilds the asset from the current fields, which discards any MatchingMarketID that was
		/// set directly.
		/// </summary>
		public void ResetFungibleAsset() {
			_fungibleAsset = null;
			InstantiateFungibleAsset();
		}

		/// <summary>
		/// Copies the identifying strings, tick getter name, security type, tick size and value,
		/// and the same trading-hours object. Market, instrument type, tick precision, currency,
		/// CUSIP and latency keep their defaults.
		/// </summary>
		public IInstrument Clone() {
			Instrument inst = new Instrument();
			inst.MarketName = MarketName;
			inst.Symbol = Symbol;
			inst.SecurityExchange = SecurityExchange;
			inst.SecurityDesc = SecurityDesc;
			inst.MaturityMonthYear = MaturityMonthYear;
			inst.MaturityDay = MaturityDay;
			inst.PutOrCall = PutOrCall;
			inst.StrikePrice = StrikePrice;
			inst.OptAttribute = OptAttribute;
			inst.SecurityAltId = SecurityAltId;
			inst._tickGetterName = _tickGetterName;
			inst._securityType = _securityType;
			inst._tradingHours = _tradingHours;
			inst._tickSize = _tickSize;
			inst._tickValue = _tickValue;
			return inst;
		}

		public InstrumentTypeEnum InstrumentType {
			get => _instrumentType;
			set {
				_instrumentType = value;
				ResetUniqueAndHash();
			}
		}

		public AMLatencySettings InstLatency {
			get => _instLatency;
			set => _instLatency = value;
		}

		/// <summary>
		/// Compares Symbol, SecurityDesc, InstrumentType, SecurityExchange, MaturityMonthYear and
		/// MarketName in that order, and the first non-zero result wins. A string field that is
		/// null on either side is skipped.
		/// </summary>
		public int CompareTo(IInstrument? other) {
			int finalComparison = 0;
			if (Symbol != null && other.Symbol != null) {
				finalComparison = Symbol.CompareTo(other.Symbol);
			}

			if (finalComparison != 0) {
				return finalComparison;
			}

			if (SecurityDesc != null && other.SecurityDesc != null) {
				finalComparison = SecurityDesc.CompareTo(other.SecurityDesc);
			}

			if (finalComparison != 0) {
				return finalComparison;
			}

			finalComparison = InstrumentType.CompareTo(other.InstrumentType);
			if (finalComparison != 0) {
				return finalComparison;
			}

			if (SecurityExchange != null && other.SecurityExchange != null) {
				finalComparison = SecurityExchange.CompareTo(other.SecurityExchange);
			}

			if (finalComparison != 0) {
				return finalComparison;
			}

			if (MaturityMonthYear != null && other.MaturityMonthYear != null) {
				finalComparison = MaturityMonthYear.CompareTo(other.MaturityMonthYear);
			}

			if (finalComparison != 0) {
				return finalComparison;
			}

			if (MarketName != null && other.MarketName != null) {
				finalComparison = MarketName.CompareTo(other.MarketName);
			}

			return finalComparison;
		}

		/// <summary>
		/// Only Symbol, SecurityDesc, SecurityExchange, InstrumentType, MaturityMonthYear and
		/// MarketName are checked. A field that is null on either side counts as a match, while
		/// InstrumentType must always be equal.
		/// </summary>
		public override bool Equals(object? obj) {
			if (obj == null) {
				return false;
			}
			Instrument? other = (Instrument?)obj;
			if ((Symbol != null) && (other.Symbol != null) && !Symbol.Equals(other.Symbol)) {
				return false;
			}

			if ((SecurityDesc != null) && (other.SecurityDesc != null) && !SecurityDesc.Equals(other.SecurityDesc)) {
				return false;
			}

			if ((SecurityExchange != null) && (other.SecurityExchange != null) && !SecurityExchange.Equals(other.SecurityExchange)) {
				return false;
			}

			if (!InstrumentType.Equals(other.InstrumentType)) {
				return false;
			}

			if ((MaturityMonthYear != null) && (other.MaturityMonthYear != null) && !MaturityMonthYear.Equals(other.MaturityMonthYear)) {
				return false;
			}

			if ((MarketName != null) && (other.MarketName != null) && !MarketName.Equals(other.MarketName)) {
				return false;
			}

			return true;
		}

		public override int GetHashCode() {
			if (_hashId == null) {
				_hashId = UniqueId;
			}

			return _hashId.GetHashCode();
		}

		public void ResetUniqueAndHash() {
			_uniqueId = null;
			_hashId = null;
		}

		public override string ToString() {
			// For example, Symbol "ES", no SecurityDesc and SecurityExchange "CME@7" give
			// "ES_CME@7_" followed by the InstrumentType name.
			StringBuilder buffer = new StringBuilder();
			buffer.Append(Symbol);
			if (SecurityDesc != null) {
				buffer.Append("_");
				buffer.Append(SecurityDesc);
			}
			if (SecurityExchange != null) {
				buffer.Append("_");
				buffer.Append(SecurityExchange);
			}
			buffer.Append("_");
			buffer.Append(InstrumentType);
			return buffer.ToString();
		}
	}
}
