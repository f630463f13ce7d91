/*
 * Holds the live state for one instrument: its position, current order book, the latest
 * time-and-sales event, and order managers and passive-order sets kept per agent and created on
 * first request. Setting OrderBook first records the position's total P&L against the incoming
 * book. BookLastChangeTime is cleared when it is read.
 */
using System.Collections.Generic;
using welvoro.collections.buffers;
using welvoro.core.com.financial.orders;
using welvoro.core.com.financial.orders.managers;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.agent.events;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.orders.managers;
using welvoro.model.com.financial.securities;

namespace welvoro.core.com.financial.securities {
	public class InstrumentInfo : IInstrumentInfo {
		private IInstrument _instrument;
		private IOrderBook? _orderBook;
		private Dictionary<string, IOrderManager> _orderManagers = new Dictionary<string, IOrderManager>();
		private Dictionary<string, AMPassiveOrders> _passiveOrderses = new Dictionary<string, AMPassiveOrders>();
		/// <summary>
		/// Built with 1 and read only through LastT by LastTSEvent.
		/// </summary>
		private CircularBuffer<IAgentEvent> _timeAndSalesBuffer = new CircularBuffer<IAgentEvent>(1);
		private IPosition _position;
		private IOrderManager _orderManager;

		private AMPassiveOrders? _passiveOrders;

		private IAgentEvent? _lastBookChangeEvent;
		private long _bookLastChangeTime;
		private double _lastPL;

		public InstrumentInfo(IInstrument instrument) {
			// Position must be assigned before OrderBook, because the OrderBook setter calls
			// _position.TotalPL.
			Instrument = instrument;
			Position = new Position(instrument);
			OrderBook = null;
			// This default passive-order set has no agent and is separate from the per-agent
			// dictionary.
			_passiveOrders = new PassiveOrders();
		}

		public IInstrument Instrument {
			get => _instrument;
			set => _instrument = value;
		}

		public IOrderBook? OrderBook {
			get => _orderBook;
			set {
				// P&L is computed with the new book before the field is replaced.
				_lastPL = _position.TotalPL(value);
				_orderBook = value;
			}
		}

		public IPosition Position {
			get => _position;
			set => _position = value;
		}

		public IOrderManager OrderManager => _orderManager;
		public AMPassiveOrders PassiveOrders => _passiveOrders;

		public IAgentEvent? LastBookChangeEvent {
			get => _lastBookChangeEvent;
			set => _lastBookChangeEvent = value;
		}


		public long BookLastChangeTime {
			get {
				// Each read returns the stored time and resets it to 0, so a second read before
				// the next set returns 0.
				long val = _bookLastChangeTime;
				_bookLastChangeTime = 0;
				return val;
			}
			set => _bookLastChangeTime = value;
		}

		public void ClearPassiveOrders() {
			_passiveOrders.Clear();
		}

		public void AddTSEvent(IAgentEvent tsEvent) {
			_timeAndSalesBuffer.Add(tsEvent);
		}

		public double LastPL => _lastPL;

		public IAgentEvent? LastTSEvent => _timeAndSalesBuffer.LastT;

		public void ClearPassiveOrders(string agent) {
			// An unknown agent first gets an empty set created and stored, which is then cleared.
			PassiveOrdersByAgent(agent).Clear();
		}

		public Dictionary<string, IOrderManager> OrderManagers => _orderManagers;

		/// <summary>
		/// Gets or creates the agent's manager; a new manager is given this InstrumentInfo and
		/// stored for later calls.
		/// </summary>
		public IOrderManager OrderManagerByAgent(string agent) {
			if (_orderManagers.TryGetValue(agent, out IOrderManager? om)) {
				return om;
			}

			om = new OrderManager(this);
			_orderManagers[agent] = om;

			return om;
		}

		public void SetPassiveOrdersByAgent(string agent, AMPassiveOrders po) {
			// Replaces any set already held for this agent.
			_passiveOrderses[agent] = po;
		}

		public AMPassiveOrders PassiveOrdersByAgent(string agent) {
			if (_passiveOrderses.TryGetValue(agent, out AMPassiveOrders? po)) {
				return po;
			}

			po = new PassiveOrders(agent);
			_passiveOrderses[agent] = po;
			return po;
		}
	}
}
