/*
 * Turns Alpaca streaming JSON messages into validated quotes and minute bars, and serves the last
 * cached quote back as a spot event. HandleMessage sends each message to a handler by its "T"
 * field, and anything it cannot place throws WebSocketException. The quote and bar handlers check
 * each payload and the symbol's subscription before they touch shared state. They update
 * latestQuotes and lastMinuteBars under depthLock, and raise their events only after the lock is
 * released. TryGetLatestSpotSnapshot reads the same quote cache under that lock and rejects quotes
 * from a stale stream generation.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using Microsoft.Extensions.Logging;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IDisposable,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerLatestQuoteSource,
    ILiveBrokerCapabilityGate,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy
{
    #region private

    /// <summary>
    /// Error frames are handled before the type check. Code 405 updates state under depthLock,
    /// refreshes market-data readiness and returns without throwing, while every other code throws
    /// the exception built from the code and message.
    /// </summary>
    private void HandleMessage(JsonElement el) {
        if (TryReadErrorCode(el, out int code, out string message)) {
            if (code == 405) {
                lock (depthLock) {
                    if (cachedSubscriptions != null)
                        accountId = message;
                    RefreshMarketDataReadiness();
                    return;
                }
            }
            throw BuildErrorException(code, message, false);
        }

        string messageType = GetRequiredMessageString(el, "T", "streaming message");
        switch (messageType) {
            case "q": HandleSpotMessage(el); return;
            case "b":           HandleBarMessage(el); return;
            // Order-book ("o") and trade ("t") messages are only handled in crypto mode; for
            // stocks they break out of the switch and reach the unknown-type exception.
            case "o":
                if (UseCrypto) {
                    ApplyDepthUpdate(el);
                    return;
                }
                break;
            case "t":
                if (UseCrypto) {
                    ParseTradePrints(el);
                    return;
                }
                break;
            case "u": HandleSymbolUpdate(el); return;
            case "subscription": ApplySubscriptions(el, null); return;
        }
        throw new WebSocketException($"Unknown Alpaca message type '{messageType}'");
    }

    private void HandleSpotMessage(JsonElement el) {
        // Symbols are trimmed and upper-cased so the lookup in symbolIds matches however the feed
        // spells them.
        string symbol = GetRequiredMessageString(el, "S", "quote").Trim().ToUpperInvariant();
        decimal bid = GetDecimal(el, "bp", "quote");
        decimal ask = GetDecimal(el, "ap", "quote");
        string timestampText = GetRequiredMessageString(el, "t", "quote");

        logger?.LogDebug("Alpaca quote {Symbol} bid={Bid} ask={Ask} at {Timestamp}", symbol, bid, ask, timestampText);

        if (!DateTimeOffset.TryParse(timestampText,
                                     CultureInfo.InvariantCulture,
                                     DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                                     out var timestamp))
            throw new WebSocketException($"Alpaca quote for '{symbol}' has an invalid timestamp or bid/ask");

        long timestampMs = timestamp.ToUnixTimeMilliseconds();
        if (timestampMs <= 0L)
            throw new WebSocketException($"Alpaca quote for '{symbol}' has an invalid timestamp or bid/ask");
        // Rejects zero or negative prices and crossed quotes: bid 10.00 with ask 9.99 throws,
        // while bid equal to ask is accepted.
        if (bid <= decimal.Zero || ask <= decimal.Zero || ask < bid)
            throw new WebSocketException($"Alpaca quote for '{symbol}' has an invalid timestamp or bid/ask");

        if (!symbolIds.TryGetValue(symbol, out var symbolId))
            throw new WebSocketException($"Alpaca quote for '{symbol}' is not an active subscription");
        if (!SymbolNamesById.ContainsKey(symbolId))
            throw new WebSocketException($"Alpaca quote for '{symbol}' is not an active subscription");

        lock (depthLock) {
            // Quotes older than the cached one are dropped, and an exact repeat is ignored so no
            // duplicate event is raised. A quote with the same timestamp but new prices replaces
            // the cached one.
            if (latestQuotes.TryGetValue(symbolId, out var previous)) {
                if (timestampMs < previous.TimestampMs)
                    return;
                if (timestampMs == previous.TimestampMs && previous.Bid == bid && previous.Ask == ask)
                    return;
            }

            // The cache entry is stamped with activeSubscriptionId, which TryGetLatestSpotSnapshot
            // compares against the current generation.
            latestQuotes[symbolId] = new CachedQuote(activeSubscriptionId, timestampMs, bid, ask);
        }

        RaiseSpotEvent(BuildSpotEvent(symbolId, timestampMs, bid, ask));
    }

    /// <summary>
    /// Also used by TryGetLatestSpotSnapshot, so live and cached quotes are built the same way. The
    /// checked casts make an out-of-range converted price throw OverflowException instead of
    /// wrapping.
    /// </summary>
    private ProtoOASpotEvent BuildSpotEvent(long symbolId, long timestampMs, decimal bid, decimal ask) {
        return new ProtoOASpotEvent {
            SymbolId = symbolId,
            Bid = checked((ulong)ToRelativePrice(bid)),
            Ask = checked((ulong)ToRelativePrice(ask)),
            Timestamp = timestampMs,
        };
    }

    /// <summary>
    /// Any revision of an already-received bar is treated as a fault on that symbol rather than
    /// applied. An unknown or unowned symbol throws instead.
    /// </summary>
    private void HandleSymbolUpdate(JsonElement el) {
        const string message = "Alpaca updated minute bar revised a bar that was already received";

        string sym    = GetRequiredMessageString(el, "S", "updated bar").Trim().ToUpperInvariant();

        if (!symbolIds.TryGetValue(sym, out var symId))
            throw new WebSocketException(message);
        if (!OwnedSymbolNamesById.ContainsKey(symId))
            throw new WebSocketException(message);

        RecordSymbolFault(symId, message);
    }

    private void HandleBarMessage(JsonElement el) {
        string sym = GetRequiredMessageString(el, "S", "bar").Trim().ToUpperInvariant();
        if (!symbolIds.TryGetValue(sym, out long symId))
            throw new WebSocketException($"Alpaca minute bar for '{sym}' is not an active subscription");

        if (!OwnedSymbolNamesById.ContainsKey(symId))
            throw new WebSocketException($"Alpaca minute bar for '{sym}' is not an active subscription");

        if (!DateTimeOffset.TryParse(GetRequiredMessageString(el, "t", "bar"),
                                     CultureInfo.InvariantCulture,
                                     DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                                     out var timestamp))
            throw new WebSocketException($"Alpaca minute bar for '{sym}' has an invalid minute timestamp");

        long timestampMs = timestamp.ToUnixTimeMilliseconds();
        // Bars must start on a whole minute. A bar at 12:34:00 UTC gives a remainder of 0 and
        // passes, while 12:34:30 leaves 30000 and throws.
        if (timestampMs <= 0L || timestampMs % 60000L != 0L)
            throw new WebSocketException($"Alpaca minute bar for '{sym}' has an invalid minute timestamp");

        decimal open = GetPositiveDecimalNumber(el, "o", "bar");
        decimal high = GetPositiveDecimalNumber(el, "h", "bar");
        decimal low = GetPositiveDecimalNumber(el, "l", "bar");
        decimal close = GetPositiveDecimalNumber(el, "c", "bar");

        // Example: open 10, close 11 and high 10.5 fails because high is below max(open, close),
        // so the high and low must bracket both the open and the close.
        if (high < Math.Max(open, close) || low > Math.Min(open, close) || high < low)
            throw new WebSocketException($"Alpaca minute bar for '{sym}' has inconsistent open/high/low/close prices");

        WELVORO.Core.LiveBroker.LiveBrokerMinuteBar bar = new WELVORO.Core.LiveBroker.LiveBrokerMinuteBar {
            SymbolId = symId,
            TimestampUnixMilliseconds = timestampMs,
            Open = open,
            High = high,
            Low = low,
            Close = close,
            Volume = UseCrypto ? ToScaledInt64(GetDecimal(el, "v", "crypto bar")) : GetInt64(el, "v", "bar"),
            VolumeScale = UseCrypto ? 1000000000L : 1L,
        };

        // The decision is made under the lock, but the throw, fault or event happens after it is
        // released. A first bar or a later timestamp is stored, while an older one is a failure.
        // An identical repeat returns without raising an event, and a different bar at the same
        // timestamp is a conflict.
        string? protocolFailure = null;
        lock (depthLock) {
            if (!lastMinuteBars.TryGetValue(symId, out var previous))
                lastMinuteBars[symId] = bar;
            else if (bar.TimestampUnixMilliseconds < previous.TimestampUnixMilliseconds)
                protocolFailure = $"Alpaca minute bar for '{sym}' moved backwards in time";
            else if (bar.TimestampUnixMilliseconds != previous.TimestampUnixMilliseconds)
                lastMinuteBars[symId] = bar;
            else if (AreBarsEqual(previous, bar))
                return;
            else
                protocolFailure = $"Alpaca minute bar for '{sym}' conflicts with the bar already received for its timestamp";
        }

        if (protocolFailure != null) {
            // Ordering failures are fatal to the whole stream in crypto mode, but for stocks they
            // only fault the one symbol.
            if (UseCrypto)
                throw new WebSocketException(protocolFailure);
            RecordSymbolFault(symId, protocolFailure);
            return;
        }
        RaiseMinuteBar(bar);
    }

    /// <summary>
    /// SymbolId is not compared because the only caller compares bars taken from the same symbol's
    /// slot.
    /// </summary>
    private static bool AreBarsEqual(LiveBrokerMinuteBar left, LiveBrokerMinuteBar right) {
        return left.TimestampUnixMilliseconds == right.TimestampUnixMilliseconds
            && left.Open == right.Open
            && left.High == right.High
            && left.Low == right.Low
            && left.Close == right.Close
            && left.Volume == right.Volume
            && left.VolumeScale == right.VolumeScale;
    }

    #endregion private

    public bool TryGetLatestSpotSnapshot(long symbolId, [NotNullWhen(true)] out ProtoOASpotEvent? spot)
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);

        lock (depthLock)
        {
            // False means no usable quote exists yet, either because isAuthenticating is false or
            // because nothing has been cached for this symbol.
            if (!isAuthenticating || !latestQuotes.TryGetValue(symbolId, out var quote))
            {
                spot = null;
                return false;
            }

            // A cached quote from an earlier stream generation, or any recorded fault, throws
            // instead of returning a possibly stale price.
            if (quote.StreamGeneration != activeSubscriptionId || faultException != null)
                throw new InvalidOperationException(
                    $"Alpaca stream generation {activeSubscriptionId} is unhealthy while cached quote generation is {quote.StreamGeneration}.");

            // The symbol must still resolve to a name in activeTickers, so a quote left over from
            // a removed subscription throws rather than being returned.
            if (!SymbolNamesById.TryGetValue(symbolId, out var symbol) ||
                !activeTickers.Contains(symbol))
                throw new InvalidOperationException(
                    $"Alpaca cached quote symbol ID {symbolId} is not an active protocol-safe subscription.");

            // A fresh event is built from the cached values on each call.
            spot = BuildSpotEvent(symbolId, quote.TimestampMs, quote.Bid, quote.Ask);
            return true;
        }
    }
}
