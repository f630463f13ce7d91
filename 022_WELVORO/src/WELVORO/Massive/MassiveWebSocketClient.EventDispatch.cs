/*
 * Turns stream JSON into typed quote, trade and aggregate-bar events, and moves per-channel
 * cursors forward after a backfill. ProcessPayload and DispatchElements pass each element from
 * EnumerateEvents to DispatchMessage. DispatchMessage lets a status message complete the pending
 * subscription. Otherwise it diverts events on the pending request's channels into that request's
 * buffer, and routes the rest by event type to a parser for that kind. Each parser checks its
 * required fields, then calls TryRecordEvent before raising its handler, and drops the message
 * silently if any step fails. Channel states and pending buffers are changed only under syncRoot,
 * and activeSession is read with Volatile.Read.
 */
using System.Text.Json;
using Archive;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public sealed partial class MassiveWebSocketClient : IDisposable
{
    /// <summary>
    /// Moves the LastEventUtc of each known channel forward to the end of the backfill, never
    /// backward. A null request, an empty channel list or an unknown channel leaves the state
    /// unchanged.
    /// </summary>
    private void ApplyBackfillCursor(MassiveStreamBackfillRequest? request)
    {
        if (request is null || request.Channels.Count == 0) return;

        DateTime toUtc = request.ToUtc;
        // Rounds ToUtc down to the start of its minute by subtracting the remainder of the ticks,
        // so 10:15:42.5 becomes 10:15:00.
        DateTime minuteStartUtc = toUtc.AddTicks(-(request.ToUtc.Ticks % TimeSpan.TicksPerMinute));
        lock (syncRoot)
        {
            foreach (string channel in request.Channels)
            {
                if (!channelStates.TryGetValue(channel, out ChannelState state)) continue;

                // Channels with this prefix get the start of the minute as their cursor, and all
                // other channels get the exact ToUtc.
                DateTime cursorUtc = channel.StartsWith(Resources.Messages.hr(), StringComparison.Ordinal) ? minuteStartUtc : request.ToUtc;
                if (state.LastEventUtc is { } lastEventUtc && cursorUtc <= lastEventUtc) continue;

                state.LastEventUtc = cursorUtc;
                // Writing the state back under the same key makes the change stick even when
                // ChannelState is a value type copied out by TryGetValue.
                channelStates[channel] = state;
            }
        }
    }

    /// <summary>
    /// Returns BaseDelay times 2^(attempt-1), capped at MaxBackoff, so attempt 4 gives 8×BaseDelay.
    /// The exponent is clamped at 30 and an infinite result falls back to the cap. Attempt 0 gives
    /// half of BaseDelay.
    /// </summary>
    private static TimeSpan ComputeRetryDelay(int attempt)
    {
        int exponent = Math.Min(attempt - 1, 30);
        double seconds = BaseDelay.TotalSeconds * Math.Pow(2, exponent);
        return double.IsInfinity(seconds) || seconds > MaxBackoff.TotalSeconds ? MaxBackoff : TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// With no backfill request and zero receipt ticks, aggregate bars skip the recovery check.
    /// </summary>
    internal void ProcessPayload(JsonElement element) => DispatchElements(element, backfillRequest: null, 0);

    private void DispatchElements(JsonElement element, MassiveStreamBackfillRequest? backfillRequest, long receivedAtTicks)
    {
        foreach (JsonElement item in EnumerateEvents(element)) DispatchMessage(item, backfillRequest, receivedAtTicks);
    }

    private void DispatchMessage(JsonElement message, MassiveStreamBackfillRequest? backfillRequest = null, long receivedAtTicks = 0)
    {
        // Elements that are not objects (arrays, strings, numbers) are ignored.
        if (message.ValueKind != JsonValueKind.Object) return;

        // A status message completes the pending subscription before handlers see it, and is never
        // dispatched as market data. CompleteSubscription raises the status to the handlers itself.
        if (TryParseStatus(message, out MassiveStreamStatusEvent status))
        {
            var pending = Volatile.Read(in activeSession);
            if (pending is not null)
            {
                CompleteSubscription(pending, status);
                return;
            }

            // With no pending session, the status goes straight to the statusChanged handlers.
            RaiseHandlers(statusChanged, status, Resources.Messages.Gz());
            return;
        }

        string? eventType = GetStringOrNull(message, Resources.Messages.hS());
        var session = Volatile.Read(in activeSession);
        // Events buffered for the pending subscription are not dispatched live here.
        if (session is not null && TryBufferEvent(session, eventType, message))
        {
            return;
        }

        // An event type that matches none of these branches is dropped without any notice.
        if (eventType == Resources.Messages.hs())
        {
            DispatchQuoteTick(message);
            return;
        }

        if (eventType == Resources.Messages.hT())
        {
            DispatchTradeTick(message);
            return;
        }

        if (eventType == Resources.Messages.ht())
        {
            DispatchAggregateBar(message, backfillRequest, receivedAtTicks);
            return;
        }
    }

    /// <summary>
    /// Returns true when the pending request takes the message, either by storing it or by being
    /// failed because of it. Returns false when the type or symbol is missing, when the request is
    /// abandoned or already complete, or when neither channel name is in the request.
    /// </summary>
    private bool TryBufferEvent(PendingRequest pending, string? eventType, JsonElement message)
    {
        if (eventType is null)
        {
            return false;
        }

        if (!TryGetTrimmedString(message, Resources.Messages.hU(), out string? symbol))
        {
            return false;
        }

        lock (syncRoot)
        {
            if (pending.Abandoned)
            {
                return false;
            }

            if (pending.Completion.Task.IsCompleted)
            {
                return false;
            }

            // A match on either name counts: the channel for this one symbol, or the name built
            // from the event type with the second suffix.
            if (!pending.Channels.Contains(eventType + Resources.Messages.X() + symbol) &&
                !pending.Channels.Contains(eventType + Resources.Messages.hl()))
            {
                return false;
            }

            // At 50000 buffered events the completion fails and the message still counts as taken.
            // Later messages then see a completed task and return false, so they go to live
            // dispatch.
            if (pending.BufferedEvents.Count == 50000)
            {
                pending.Completion.TrySetException(new InvalidDataException(Resources.Messages.hu()));
                return true;
            }

            // Clone detaches the element from its JsonDocument, so the buffered copy stays valid
            // after that document is disposed.
            pending.BufferedEvents.Add(message.Clone());
            return true;
        }
    }

    private void DispatchQuoteTick(JsonElement message)
    {
        if (!TryGetTrimmedString(message, Resources.Messages.hU(), out string? symbol) ||
            !TryGetDateTime(message, Resources.Messages.hV(), out DateTime timestampUtc))
        {
            return;
        }

        if (!TryReadPriceAndSize(message, Resources.Messages.hv(), Resources.Messages.hW(), out decimal bidPrice, out long bidSize) ||
            !TryReadPriceAndSize(message, Resources.Messages.hw(), Resources.Messages.hX(), out decimal askPrice, out long askSize))
        {
            return;
        }

        // Recording runs only after both sides of the quote are valid, and a false result drops
        // the tick.
        if (!TryRecordEvent(Resources.Messages.hs(), symbol, timestampUtc))
        {
            return;
        }

        long? epochMicros = GetOptionalEpochMicros(message, Resources.Messages.hx());
        long? sequence = GetOptionalLong(message, Resources.Messages.hY());
        int? firstInt = GetOptionalInt(message, Resources.Messages.hy());
        int? secondInt = GetOptionalInt(message, Resources.Messages.hZ());
        int? thirdInt = GetOptionalInt(message, Resources.Messages.hz());
        int? condition = GetOptionalInt(message, Resources.Messages.IA());
        // The single condition code is wrapped in a one-item list so it matches the list type the
        // tick expects.
        IReadOnlyList<int>? conditions = condition.HasValue ? new SingleItemList<int>(condition.Value) : null;
        IReadOnlyList<int>? indicators = GetIntArray(message, Resources.Messages.Ia());
        var tick = new MassiveQuoteTick(symbol, timestampUtc, bidPrice, askPrice, bidSize, askSize, null, epochMicros, sequence, firstInt, secondInt, thirdInt, conditions, indicators, null);
        RaiseHandlers(quoteHandler, tick, Resources.Messages.IB());
    }

    /// <summary>
    /// A missing price reads as 0. A price that is present must parse and be non-negative. A
    /// missing size is accepted only when the price is 0. A size that is present must parse and be
    /// non-negative, and a positive size needs a positive price. So 0/0 passes, 0/100 fails, and
    /// 1.5 with no size fails.
    /// </summary>
    private static bool TryReadPriceAndSize(JsonElement element, string priceName, string sizeName, out decimal price, out long size)
    {
        price = 0m;
        size = 0L;
        if (element.TryGetProperty(priceName, out JsonElement _) &&
            (!TryGetDecimal(element, priceName, out price) || price < 0m))
        {
            return false;
        }

        if (!element.TryGetProperty(sizeName, out JsonElement _))
        {
            return price == 0m;
        }

        if (!TryGetLong(element, sizeName, out size) || size < 0)
        {
            return false;
        }

        return price > 0m || size == 0;
    }

    private void DispatchTradeTick(JsonElement message)
    {
        // A trade needs a positive price and a positive size, with the size read from the first
        // name or else the second. The call to TryRecordEvent comes last, so only trades that pass
        // every check reach it.
        if (!TryGetTrimmedString(message, Resources.Messages.hU(), out string? symbol) ||
            !TryGetDateTime(message, Resources.Messages.hV(), out DateTime timestampUtc) ||
            !TryGetDecimal(message, Resources.Messages.Ib(), out decimal price) || price <= 0m ||
            !TryGetDecimalWithFallback(message, Resources.Messages.IC(), Resources.Messages.Ic(), out decimal size) || size <= 0m ||
            !TryRecordEvent(Resources.Messages.hT(), symbol, timestampUtc))
        {
            return;
        }

        IReadOnlyList<int>? conditions = GetIntArray(message, Resources.Messages.IA());
        int? exchange = GetOptionalInt(message, Resources.Messages.ID());
        string? tradeId = GetStringOrNull(message, Resources.Messages.Ia());
        long? sequence = GetOptionalLong(message, Resources.Messages.hY());
        long? firstEpochMicros = GetOptionalEpochMicros(message, Resources.Messages.hx());
        long? secondEpochMicros = GetOptionalEpochMicros(message, Resources.Messages.Id());
        int? tape = GetOptionalInt(message, Resources.Messages.IE());
        var tick = new MassiveTradeTick(symbol, timestampUtc, price, size, conditions, null, exchange, tradeId, sequence, null, firstEpochMicros, secondEpochMicros, tape);
        RaiseHandlers(tradeHandler, tick, Resources.Messages.Ie());
    }

    private void DispatchAggregateBar(JsonElement message, MassiveStreamBackfillRequest? backfillRequest, long receivedAtTicks)
    {
        // A bar needs positive OHLC values, a volume that is not negative, high ≥ max(open, close)
        // and low ≤ min(open, close). Open 10, close 12 and high 11 fails because 11 < 12.
        if (!TryGetTrimmedString(message, Resources.Messages.hU(), out string? symbol) ||
            !TryGetDateTime(message, Resources.Messages.Ic(), out DateTime barTimeUtc) ||
            !TryGetDecimal(message, Resources.Messages.IF(), out decimal open) ||
            !TryGetDecimal(message, Resources.Messages.If(), out decimal high) ||
            !TryGetDecimal(message, Resources.Messages.IG(), out decimal low) ||
            !TryGetDecimal(message, Resources.Messages.IA(), out decimal close) ||
            !TryGetDecimalWithFallback(message, Resources.Messages.Ig(), Resources.Messages.IH(), out decimal volume) ||
            open <= 0m || high <= 0m || low <= 0m || close <= 0m || volume < 0m ||
            high < Math.Max(open, close) || low > Math.Min(open, close) ||
            !TryRecordEvent(Resources.Messages.ht(), symbol, barTimeUtc))
        {
            return;
        }

        // During a backfill, the bar is dropped after being recorded when WasRecoveredAfter
        // returns true for this symbol, bar time and receipt ticks.
        if (backfillRequest is not null && backfillRequest.WasRecoveredAfter(symbol, barTimeUtc, receivedAtTicks))
        {
            return;
        }

        var bar = new MassiveAggregateBar(symbol, barTimeUtc, open, high, low, close, volume, GetOptionalDecimal(message, Resources.Messages.Ih()), null);
        RaiseHandlers(aggregateBarHandler, bar, Resources.Messages.II());
    }
}
