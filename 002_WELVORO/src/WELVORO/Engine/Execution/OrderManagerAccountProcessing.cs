/*
 * Declares two nested carriers for OrderManager's account processing. U bundles one input version
 * with a price-provider delegate and arrays of accounts, open positions, entry margins, native
 * account and position observations, and u entries. Its required init properties force every
 * creator to set all eight values. u ties an account index to a position, a price key and a price
 * version.
 */
using System;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager {
	/// <summary>
	/// The fields are readonly, but the arrays are held by reference, so their elements can still
	/// be changed by anyone holding them.
	/// </summary>
	private sealed class U {
		private readonly long _inputVersion;
		/// <summary>
		/// Stored as a plain Delegate, so a caller must cast it to a concrete delegate type or use
		/// DynamicInvoke to call it.
		/// </summary>
		private readonly Delegate _priceProvider;
		private readonly OrderManager.ut[] _accounts;
		private readonly Position[] _openPositions;
		private readonly decimal[] _entryMargins;
		private readonly NativePortfolioAccountObservation[] _accountInputs;
		private readonly NativePortfolioPositionObservation[] _positionInputs;
		private readonly OrderManager.u[] _entries;
		/// <summary>
		/// Each property is required, so an object initializer that leaves one out does not
		/// compile.
		/// </summary>
		public required long InputVersion {
			get {
				return _inputVersion;
			}
			init {
				_inputVersion=value;
			}
		}

		public required Delegate PriceProvider {
			get {
				return _priceProvider;
			}
			init {
				_priceProvider=value;
			}
		}

		public required OrderManager.ut[] Accounts {
			get {
				return _accounts;
			}
			init {
				_accounts=value;
			}
		}

		public required Position[] OpenPositions {
			get {
				return _openPositions;
			}
			init {
				_openPositions=value;
			}
		}

		public required decimal[] EntryMargins {
			get {
				return _entryMargins;
			}
			init {
				_entryMargins=value;
			}
		}

		public required NativePortfolioAccountObservation[] AccountInputs {
			get {
				return _accountInputs;
			}
			init {
				_accountInputs=value;
			}
		}

		public required NativePortfolioPositionObservation[] PositionInputs {
			get {
				return _positionInputs;
			}
			init {
				_positionInputs=value;
			}
		}

		public required OrderManager.u[] Entries {
			get {
				return _entries;
			}
			init {
				_entries=value;
			}
		}
	}

	private readonly partial struct u: IEquatable<u> {
		private readonly int _accountIndex;
		private readonly Position _position;
		private readonly int _priceKey;
		private readonly long _priceVersion;
		/// <summary>
		/// Parameter order is account index, position, price key, price version; the init accessors
		/// let a with-expression replace any of them.
		/// </summary>
		public u(int AccountIndex, Position Position, int PriceKey, long PriceVersion) {
			_accountIndex=AccountIndex;
			_position=Position;
			_priceKey=PriceKey;
			_priceVersion=PriceVersion;
		}

		public int AccountIndex {
			get {
				return _accountIndex;
			}
			init {
				_accountIndex=value;
			}
		}

		public Position Position {
			get {
				return _position;
			}
			init {
				_position=value;
			}
		}

		public int PriceKey {
			get {
				return _priceKey;
			}
			init {
				_priceKey=value;
			}
		}

		public long PriceVersion {
			get {
				return _priceVersion;
			}
			init {
				_priceVersion=value;
			}
		}
	}
}
