/*
 * Reports whether the Alpaca trading and market-data links are up, exposes thread-safe broker
 * events, starts the connections, and looks up symbols. Connection state is read from flags
 * guarded by two locks, stateLock and depthLock, which the getters here take one after the other
 * and never hold at the same time. ConnectMarketDataAsync brings up the trading connection before
 * the market-data one. The symbol lookups return completed tasks and hand out copies of the stored
 * symbol details.
 */
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Google.Protobuf.Collections;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVORO.Alpaca
{
    public sealed partial class AlpacaClient : WELVORO.Core.LiveBroker.ILiveBrokerReadableDealHistorySource<ProtoOADeal>, WELVORO.Core.LiveBroker.ILiveBrokerAccountValuesSource, WELVORO.Core.LiveBroker.ILiveBrokerEquityHistorySource, IDisposable, WELVORO.Core.LiveBroker.ILiveBrokerMinuteBarStream, WELVORO.Core.LiveBroker.ILiveBrokerMarketDataContinuitySource, WELVORO.Core.LiveBroker.ILiveBrokerLatestQuoteSource, WELVORO.Core.LiveBroker.ILiveBrokerCapabilityGate, WELVORO.Core.LiveBroker.ILiveBrokerPositionProtectionCapabilities, WELVORO.Core.LiveBroker.ILiveBrokerNativeProtectionExecutionSource, WELVORO.Core.LiveBroker.ILiveBrokerProtectionOrderSource, WELVORO.Core.LiveBroker.ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, WELVORO.Core.LiveBroker.ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, WELVORO.Core.LiveBroker.ILiveBrokerOwnedExitOrderProbe, WELVORO.Core.LiveBroker.ILiveBrokerProtectionResizePolicy
    {
        /// <summary>
        /// The trading result is copied into a local so that stateLock is released before depthLock
        /// is taken. When trading is down, or there are no market-data subscriptions, that result
        /// alone is returned; otherwise the market-data state read under depthLock decides.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                bool tradingConnected;
                lock (stateLock)
                {
                    tradingConnected = isStreamAuthenticated && isReconnecting && !isAuthenticated && !isDisposed;
                }

                if (!tradingConnected || !HasMarketDataSubscriptions)
                    return tradingConnected;

                lock (depthLock)
                {
                    return isAuthenticating && faultException == null;
                }
            }
        }

        /// <summary>
        /// The numeric account id is fixed at zero, and the account is identified by
        /// AccountIdentifier instead.
        /// </summary>
        public long AccountId => 0L;

        public bool IsTradingConnected
        {
            get
            {
                lock (stateLock)
                {
                    return isStreamAuthenticated && isReconnecting && !isDisposed;
                }
            }
        }

        public bool IsMarketDataConnected
        {
            get
            {
                if (isDisposed || !isConnected)
                    return false;

                // With no market-data subscriptions, a connected client that is not disposed
                // counts as connected, so having nothing subscribed does not read as a fault.
                if (!HasMarketDataSubscriptions)
                    return true;

                lock (depthLock)
                {
                    return isAuthenticating && faultException == null;
                }
            }
        }

        /// <summary>
        /// Built from the API key and the trading base URL, resolved with null passed for both of
        /// its arguments.
        /// </summary>
        public string AccountIdentifier
            => LiveVenueCredentialIdentity.ResolveAlpacaAccountIdentifier(
                apiConfiguration.ApiKey,
                apiConfiguration.ResolveTradingBaseUrl(null, null));

        /// <summary>
        /// Every event here adds and removes handlers through the compare-and-swap helpers below,
        /// so the handler fields change without taking a lock.
        /// </summary>
        public event EventHandler<ProtoOASpotEvent>? SpotEventReceived
        {
            add => CombineEventHandler(ref spotEventHandler, value);
            remove => RemoveEventHandler(ref spotEventHandler, value);
        }

        public event EventHandler<ProtoOAExecutionEvent>? ExecutionEventReceived
        {
            add => CombineEventHandler(ref executionEventHandler, value);
            remove => RemoveEventHandler(ref executionEventHandler, value);
        }

        public event EventHandler<ProtoOAOrderErrorEvent>? OrderErrorEventReceived
        {
            add => CombineEventHandler(ref orderErrorEventHandler, value);
            remove => RemoveEventHandler(ref orderErrorEventHandler, value);
        }

        public event EventHandler<LiveBrokerMinuteBar>? MinuteBarReceived
        {
            add => CombineEventHandler(ref minuteBarEventHandler, value);
            remove => RemoveEventHandler(ref minuteBarEventHandler, value);
        }

        public event EventHandler<LiveBrokerMarketDataFault>? MarketDataStreamFaulted
        {
            add => CombineEventHandler(ref marketDataFaultEventHandler, value);
            remove => RemoveEventHandler(ref marketDataFaultEventHandler, value);
        }

        /// <summary>
        /// Delegates are immutable, so each attempt builds a new combined delegate and publishes it
        /// only if the field still holds the one it started from. For example, if two threads add A
        /// and B at the same time, one swap fails, rereads the field now holding A, and adds B to
        /// that, so neither handler is lost.
        /// </summary>
        private static void CombineEventHandler<TEventArgs>(ref EventHandler<TEventArgs>? handlerField, EventHandler<TEventArgs>? value)
        {
            EventHandler<TEventArgs>? current = handlerField;
            EventHandler<TEventArgs>? previous;
            do
            {
                previous = current;
                var combined = (EventHandler<TEventArgs>?)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref handlerField, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }

        /// <summary>
        /// This works like CombineEventHandler. If the handler is not in the list, Delegate.Remove
        /// returns the same delegate, so the swap succeeds on the first try and nothing changes.
        /// </summary>
        private static void RemoveEventHandler<TEventArgs>(ref EventHandler<TEventArgs>? handlerField, EventHandler<TEventArgs>? value)
        {
            EventHandler<TEventArgs>? current = handlerField;
            EventHandler<TEventArgs>? previous;
            do
            {
                previous = current;
                var remaining = (EventHandler<TEventArgs>?)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref handlerField, remaining, previous);
            }
            while (!ReferenceEquals(current, previous));
        }

        /// <summary>
        /// This opens only the trading connection; market data needs ConnectMarketDataAsync.
        /// </summary>
        public Task ConnectAsync(CancellationToken cancellationToken = default)
            => EnsureTradingConnectionAsync(forceReconnect: false, cancellationToken);

        public async Task ConnectMarketDataAsync(CancellationToken cancellationToken = default)
        {
            if (IsMarketDataConnected)
                return;

            try
            {
                // The trading connection is made first, before the market-data connection is
                // attempted.
                await EnsureTradingConnectionAsync(forceReconnect: false, cancellationToken);
                await EnsureMarketDataConnectionAsync(forceReconnect: false, cancellationToken);
            }
            catch (Exception exception)
            {
                // The failure is reported before the bare throw, which passes the original
                // exception and its stack trace on to the caller.
                ReportException(exception);
                throw;
            }
        }

        /// <summary>
        /// A missing property, or a value that is not a JSON true or false (a null, a number or the
        /// string "true"), raises AlpacaApiException with the property name in the message.
        /// </summary>
        private static bool RequireBooleanProperty(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var value)
                || (value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False))
            {
                throw new AlpacaApiException(
                    Resources.Messages.BP() + propertyName + Resources.Messages.I(),
                    null,
                    null);
            }

            return value.GetBoolean();
        }

        /// <summary>
        /// The lookup runs synchronously and the token is not consulted. A blank name gives null
        /// instead of throwing; any other name is first resolved for this provider's data feed, and
        /// its ticker is then mapped to an id.
        /// </summary>
        public Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(isDisposed, this);

            if (string.IsNullOrWhiteSpace(symbolName))
                return Task.FromResult<long?>(null);

            var symbol = TradingVenueSymbolResolver.ResolveForDataFeed(symbolName, ProviderId);
            return Task.FromResult<long?>(ResolveSymbolId(symbol.Ticker));
        }

        public Task<string?> GetSymbolNameAsync(long symbolId, CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(isDisposed, this);

            // Zero and negative ids give null without a lookup.
            if (symbolId <= 0)
                return Task.FromResult<string?>(null);

            var details = GetPositionSymbol(symbolId);
            return Task.FromResult<string?>(details.Symbol.Ticker);
        }

        public Task<ProtoOASymbol?> GetSymbolDetailsAsync(long symbolId, CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(isDisposed, this);

            if (symbolId <= 0)
                return Task.FromResult<ProtoOASymbol?>(null);

            var details = GetPositionSymbol(symbolId);
            // Protobuf Clone makes a deep copy, so changes the caller makes to the result do not
            // reach the details held by GetPositionSymbol's entry.
            return Task.FromResult<ProtoOASymbol?>(details.SymbolDetails.Clone());
        }
    }
}
