/*
 * Declares the events an agent's handler exposes. Each one carries a TimestampedEventArgs
 * subclass, so every handler gets the simulation timestamp; OnStop alone uses plain EventArgs.
 */
using welvoro.model.api.com.events;
using System;

namespace welvoro.model.api.com.agent
{
    public interface AMAgentEventsHandler
    {
        // Lifecycle events
        event EventHandler<ConfigEventArgs> OnStart;
        event EventHandler OnStop;

        // Market events
        event EventHandler<OrderBookEventArgs> OnOrderBook;
        event EventHandler<TimeAndSalesEventArgs> OnTimeAndSales;
        event EventHandler<MarketEventArgs> OnMarketEvent;

        // Order events
        event EventHandler<MarketOrderEventArgs> OnMarketOrderComplete;
        /// <summary>
        /// Completion and failure carry the same MarketOrderEventArgs, so a handler can tell them
        /// apart only by which event it subscribed to.
        /// </summary>
        event EventHandler<MarketOrderEventArgs> OnMarketOrderFailed;
        event EventHandler<TradeEventArgs> OnTradeOccurred;

        // Timer event
        event EventHandler<TimerEventArgs> OnTimerEvent;

        // Heartbeat event
        event EventHandler<TimestampedEventArgs> OnHeartbeat;

        // Timing events (for individual instruments)
        event EventHandler<InstrumentEventArgs> OnMarketOpen;
        /// <summary>
        /// Open and close carry an InstrumentEventArgs, so handlers learn which instrument's
        /// session is meant.
        /// </summary>
        event EventHandler<InstrumentEventArgs> OnMarketClose;

        // Future market events
        event EventHandler<FutureEventListArgs> OnFutureEventList;

        // Optional events
        event EventHandler<TimestampedEventArgs> OnEventProcessingStarted;
        event EventHandler<TimestampedEventArgs> OnEventProcessingFinished;

        // Subscription events
        event EventHandler<InstrumentEventArgs> OnInstrumentSubscription;
    }

}
