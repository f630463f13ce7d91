/*
 * Keeps order comments and per-position label and comment notes for the Alpaca client, and reads
 * Alpaca JSON fields as strings and decimals. An order's comment comes from pending protection
 * state, or is built from hashed IDs of the orders it replaces or was replaced by. Position notes
 * are recorded into activeSubscriptions by position ID, then resolved per symbol and side through
 * the ownedPositionNotes cache, falling back to the newest recorded note and then to order notes.
 * MergeLegs refreshes notes for held positions and prunes both collections, and the decimal
 * helpers convert amounts to and from whole billionths held in a long.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// Prefers a non-blank comment stored in pendingOrders under the hashed Alpaca order ID;
    /// otherwise it uses only the replacement-link tags, and returns an empty string instead of
    /// null when there are none.
    /// </summary>
    private string GetOrderComment(OrderSnapshot order)
    {
        long orderKey;
        ProtectionState state;
        string linked;
        orderKey = this.HashOrderId(order.AlpacaOrderId);
        if (pendingOrders.TryGetValue(orderKey, out state) && !string.IsNullOrWhiteSpace(state.Comment))
        {
            return state.Comment;
        }
        linked = this.BuildLinkedComment(order, null);
        return linked ?? string.Empty;
    }

    /// <summary>
    /// Starts from the trimmed comment, or null if it is blank. It appends a tag for the order this
    /// one replaces and then one for the order that replaced it, each with a hashed ID, and returns
    /// null when the comment is blank and neither link is set.
    /// </summary>
    private string BuildLinkedComment(OrderSnapshot order, string comment)
    {
        string linked;
        linked = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim();
        if (!string.IsNullOrWhiteSpace(order.ReplacesAlpacaOrderId))
        {
            linked = AppendOrderTag(linked, Resources.Messages.CK(), this.HashOrderId(order.ReplacesAlpacaOrderId));
        }
        if (!string.IsNullOrWhiteSpace(order.ReplacedByAlpacaOrderId))
        {
            linked = AppendOrderTag(linked, Resources.Messages.Ck(), this.HashOrderId(order.ReplacedByAlpacaOrderId));
        }
        return linked;
    }

    private static string AppendOrderTag(string comment, string prefix, long orderId)
    {
        string tag;
        // The ID is formatted with the invariant culture, so the tag text does not change with the
        // current culture.
        tag = prefix + Resources.Messages.s() + orderId.ToString(CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(comment))
        {
            return tag;
        }
        // The tag is skipped if any trimmed, semicolon-separated part already equals it exactly,
        // so adding the same ID twice leaves the comment unchanged.
        if (comment.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(part => string.Equals(part, tag, StringComparison.Ordinal)))
        {
            return comment;
        }
        return comment + Resources.Messages.CL() + tag;
    }

    private void RecordPositionNote(string symbol, ProtoOATradeSide side, long positionId, string label, string comment, DateTime capturedAtUtc)
    {
        long symbolId;
        // A note with neither a label nor a comment is not stored, so it cannot replace an earlier
        // note for the same position.
        if (string.IsNullOrWhiteSpace(label) && string.IsNullOrWhiteSpace(comment))
        {
            return;
        }
        symbolId = this.ResolveSymbolId(symbol);
        // A later call for the same position ID overwrites the earlier note.
        this.activeSubscriptions[positionId] = new CapturedRecord(symbolId, side, label, comment, capturedAtUtc);
    }

    /// <summary>
    /// Resolution order: first the cached note for the symbol, if its side matches and both fields
    /// are set. Next comes the newest recorded note for that symbol and side with both fields,
    /// which is then cached. Last comes the note derived from order notes.
    /// </summary>
    private CapturedRecord? ResolvePositionNote(long symbolId, ProtoOATradeSide side)
    {
        CapturedRecord cached;
        CapturedRecord latest;
        if (ownedPositionNotes.TryGetValue(symbolId, out cached) && cached.Side == side && HasLabelAndComment(cached))
        {
            return cached;
        }
        latest = activeSubscriptions.Values
            .Where(note => note.SymbolId == symbolId && note.Side == side)
            .OrderByDescending(note => note.CapturedAtUtc)
            .FirstOrDefault();
        if (HasLabelAndComment(latest))
        {
            ownedPositionNotes[symbolId] = latest;
            return latest;
        }
        return this.ComputeLatestPositionNote(symbolId, side);
    }

    private CapturedRecord? ComputeLatestPositionNote(long symbolId, ProtoOATradeSide side)
    {
        ProtectionState[] states;
        ProtectionState latest;
        CapturedRecord note;
        // Order notes for the symbol and side are sorted newest first; a missing capture time
        // sorts last as DateTime.MinValue.
        states = orderNotesByOrderId.Values
            .Where(state => state.SymbolId == symbolId && state.Side == side)
            .OrderByDescending(state => state.CapturedAtUtc ?? DateTime.MinValue)
            .ToArray();
        if (states.Length == 0)
        {
            return null;
        }
        // If the matching order notes disagree on the (label, comment) pair, no single note can be
        // chosen, so the conflict is logged with the symbol ID and count and null is returned
        // without caching. For example, ("a","x") and ("a","y") give two distinct pairs and a null
        // result.
        if (states.Select(state => (state.Label, state.Comment)).Distinct().ToArray().Length != 1)
        {
            if (this.logger is not null)
            {
                this.logger.LogError(Resources.Messages.Cl(), symbolId, states.Length);
            }
            return null;
        }
        latest = states[0];
        // All pairs agree, so the newest state only supplies the capture time, and the result is
        // cached for the symbol.
        note = new CapturedRecord(symbolId, side, latest.Label, latest.Comment, latest.CapturedAtUtc ?? DateTime.MinValue);
        ownedPositionNotes[symbolId] = note;
        return note;
    }

    private void MergeLegs(IReadOnlyList<Position> positions, IReadOnlyList<OrderSnapshot> orders)
    {
        HashSet<long> heldSymbolIds;
        HashSet<long> orderSymbolIds;
        DateTime cutoff;
        // First resolves a note for every held position, which fills the ownedPositionNotes cache,
        // then drops cached notes for symbols that are no longer held, and then prunes
        // activeSubscriptions.
        heldSymbolIds = positions.Select(this.ResolveSymbolId).ToHashSet();
        orderSymbolIds = orders.Select(this.GetOrderSymbolId).ToHashSet();
        foreach (Position position in positions)
        {
            long symbolId = this.ResolveSymbolId(position.Symbol);
            // Short positions map to Sell and long positions to Buy, the same sides that notes are
            // matched on.
            ProtoOATradeSide side = position.IsShort ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;
            this.ResolvePositionNote(symbolId, side);
        }
        // ToArray takes a snapshot, so removing entries inside the loop does not disturb the
        // enumeration.
        foreach (KeyValuePair<long, CapturedRecord> entry in ownedPositionNotes.ToArray())
        {
            if (!heldSymbolIds.Contains(entry.Key))
            {
                ownedPositionNotes.TryRemove(entry.Key, out _);
            }
        }
        // An activeSubscriptions entry is kept if its key is in the order symbol set, if its
        // symbol is still held, or if it was captured within the last five minutes. Only an entry
        // that fails all three checks is removed.
        cutoff = DateTime.UtcNow.AddMinutes(-5);
        foreach (KeyValuePair<long, CapturedRecord> entry in activeSubscriptions.ToArray())
        {
            if (orderSymbolIds.Contains(entry.Key))
            {
                continue;
            }
            if (heldSymbolIds.Contains(entry.Value.SymbolId))
            {
                continue;
            }
            if (entry.Value.CapturedAtUtc >= cutoff)
            {
                continue;
            }
            activeSubscriptions.TryRemove(entry.Key, out _);
        }
    }

    /// <summary>
    /// A note counts as complete only when both label and comment are non-blank; text made only of
    /// whitespace counts as missing.
    /// </summary>
    private static bool HasLabelAndComment(CapturedRecord note)
    {
        if (string.IsNullOrWhiteSpace(note.Label))
        {
            return false;
        }
        return !string.IsNullOrWhiteSpace(note.Comment);
    }

    private static bool HasLabelAndComment(ProtectionState state)
    {
        if (string.IsNullOrWhiteSpace(state.Label))
        {
            return false;
        }
        return !string.IsNullOrWhiteSpace(state.Comment);
    }

    /// <summary>
    /// Returns null both when the property is absent and when it is present but is not a JSON
    /// string, such as null or a number.
    /// </summary>
    private static string GetOptionalString(JsonElement element, string propertyName)
    {
        JsonElement value;
        if (!element.TryGetProperty(propertyName, out value))
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    /// <summary>
    /// Needs an object with a non-blank string property and returns it trimmed. Any other case
    /// throws AlpacaApiException, with the context and property name in the message.
    /// </summary>
    private static string GetRequiredString(JsonElement element, string propertyName, string context)
    {
        JsonElement value = default;
        if (element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(propertyName, out value)
            && value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value.GetString()))
        {
            return value.GetString().Trim();
        }
        throw new AlpacaApiException(Resources.Messages.aa() + context + Resources.Messages.CM() + propertyName + Resources.Messages.I(), null, null);
    }

    /// <summary>
    /// An absent property gives zero, as does a JSON number too large for decimal. A numeric string
    /// is parsed with the invariant culture, so "1,234.50" gives 1234.50. Any other value,
    /// including JSON null or a non-numeric string, throws.
    /// </summary>
    private static decimal GetDecimal(JsonElement element, string propertyName)
    {
        JsonElement value;
        decimal number;
        decimal parsed;
        if (!element.TryGetProperty(propertyName, out value))
        {
            return decimal.Zero;
        }
        if (value.ValueKind == JsonValueKind.Number)
        {
            return value.TryGetDecimal(out number) ? number : decimal.Zero;
        }
        if (value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
        {
            return parsed;
        }
        throw new AlpacaApiException(Resources.Messages.Cm() + propertyName + Resources.Messages.BR(), null, null);
    }

    /// <summary>
    /// An absent property or JSON null gives null; any other value goes through GetDecimal and can
    /// still throw.
    /// </summary>
    private static decimal? GetOptionalDecimal(JsonElement element, string propertyName)
    {
        JsonElement value;
        if (!element.TryGetProperty(propertyName, out value))
        {
            return null;
        }
        if (value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        return GetDecimal(element, propertyName);
    }

    /// <summary>
    /// Unlike GetDecimal, an absent property throws here. The result is the magnitude, so "-3"
    /// gives 3.
    /// </summary>
    private static decimal GetRequiredDecimal2(JsonElement element, string propertyName)
    {
        JsonElement value;
        if (!element.TryGetProperty(propertyName, out value))
        {
            throw new AlpacaApiException(Resources.Messages.CN() + propertyName + Resources.Messages.I(), null, null);
        }
        return Math.Abs(GetDecimal(element, propertyName));
    }

    /// <summary>
    /// Gives null for an absent property or JSON null; otherwise it returns the absolute value from
    /// GetRequiredDecimal2.
    /// </summary>
    private static decimal? GetAbsoluteDecimalOrNull(JsonElement element, string propertyName)
    {
        JsonElement value;
        if (!element.TryGetProperty(propertyName, out value))
        {
            return null;
        }
        if (value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        return GetRequiredDecimal2(element, propertyName);
    }

    private static bool IsZero(decimal value)
    {
        return value == decimal.Zero;
    }

    /// <summary>
    /// Converts the magnitude, with the sign dropped, into whole billionths: 1.5 becomes 1500000000
    /// and -2 becomes 2000000000. Zero throws.
    /// </summary>
    private static long ToNanoUnits(decimal value)
    {
        decimal magnitude;
        decimal scaled;
        magnitude = Math.Abs(value);
        if (magnitude <= decimal.Zero)
        {
            throw new InvalidOperationException(Resources.Messages.Cn());
        }
        // This decimal is long.MaxValue at scale 9, about 9223372036.854775807, the largest
        // magnitude whose billionths still fit in a long.
        if (magnitude > new decimal(-1, int.MaxValue, 0, false, 9))
        {
            throw new OverflowException(Resources.Messages.CO() + value + Resources.Messages.Co());
        }
        scaled = magnitude * 1_000_000_000m;
        // A value with more than nine decimal places is rejected rather than rounded: 0.0000000001
        // scales to 0.1 and throws.
        if (scaled != decimal.Truncate(scaled))
        {
            throw new InvalidOperationException(Resources.Messages.CO() + value + Resources.Messages.CP());
        }
        return (long)scaled;
    }

    /// <summary>
    /// Reverses ToNanoUnits for positive input, so 2500000000 gives 2.5; zero or a negative value
    /// throws.
    /// </summary>
    private static decimal FromNanoUnits(long value)
    {
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.Cp(), Resources.Messages.bB());
        }
        return value / 1_000_000_000m;
    }

    /// <summary>
    /// True only when there is a fractional part: 2.5 gives true, while 2.0 gives false.
    /// </summary>
    private static bool HasFraction(decimal value)
    {
        return value != decimal.Truncate(value);
    }
}
