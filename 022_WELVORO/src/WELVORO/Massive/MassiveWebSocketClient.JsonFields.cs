/*
 * Holds the client's static timing defaults, event dispatch that keeps one failing subscriber from
 * stopping the rest, lenient JSON field readers, disposal, and small state records. The readers
 * accept a field as a JSON number or a numeric string. On a missing, wrong-kind or out-of-range
 * field they return false or null rather than throwing. The optional helpers build on TryGetLong
 * and TryGetDecimal. Dispose cancels the shutdown source, aborts the socket under the gate, waits
 * for the receive task, and then disposes the socket and the source.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using WELVORO.Engine.Native;
using Archive;

namespace WELVORO.Massive;

public sealed partial class MassiveWebSocketClient : IDisposable
{
    /// <summary>
    /// Sets the timing defaults once, before the type is first used.
    /// </summary>
    static MassiveWebSocketClient()
    {
        BaseDelay = TimeSpan.FromSeconds(1);
        MaxBackoff = TimeSpan.FromSeconds(30);
        CloseTimeout = TimeSpan.FromSeconds(15);
        DefaultHeartbeatInterval = TimeSpan.FromSeconds(20);
        DefaultHeartbeatTimeout = TimeSpan.FromSeconds(10);
    }

    /// <summary>
    /// Calls each subscriber on its own from the invocation list, so an exception from one is
    /// logged with failureMessage and the later ones still run. A plain multicast call would stop
    /// at the first throw. With no subscribers nothing happens.
    /// </summary>
    private void RaiseHandlers<T>(EventHandler<T>? subscribers, T args, string failureMessage)
    {
        if (subscribers is null)
        {
            return;
        }

        var invocationList = subscribers.GetInvocationList();
        for (var index = 0; index < invocationList.Length; index++)
        {
            var callback = (EventHandler<T>)invocationList[index];
            try
            {
                callback(this, args);
            }
            catch (Exception exception)
            {
                Logger?.LogWarning(exception, Resources.Messages.Ii(), failureMessage);
            }
        }
    }

    private static bool TryGetDateTime(JsonElement element, string propertyName, out DateTime value)
    {
        value = default;
        // Rejects zero, negative and unparseable epochs. 253402300799999 ms is the last
        // millisecond of year 9999 UTC, the largest instant DateTime can hold.
        if (!TryGetLong(element, propertyName, out var epochMs) || epochMs <= 0L || epochMs > 253402300799999L)
        {
            return false;
        }

        try
        {
            // Only the three listed exception types become false; any other exception still
            // propagates.
            value = DateParser.FromUnixMilliseconds(epochMs);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentOutOfRangeException or OverflowException or NativeEngineException)
        {
            return false;
        }
    }

    private static long? GetOptionalEpochMicros(JsonElement element, string propertyName)
    {
        var value = GetOptionalLong(element, propertyName);
        if (!value.HasValue)
        {
            return null;
        }

        var integerUtc = value.GetValueOrDefault();
        // 9_223_372_036_854 is long.MaxValue divided by 1,000,000, so the multiplication below
        // cannot overflow. For example, 5 becomes 5,000,000, and anything larger than the bound
        // yields null.
        if (integerUtc <= 0L || integerUtc > 9_223_372_036_854L)
        {
            return null;
        }

        return integerUtc * 1_000_000L;
    }

    private static decimal? GetOptionalDecimal(JsonElement element, string propertyName)
        => TryGetDecimal(element, propertyName, out var value) ? value : null;

    private static bool TryGetDecimal(JsonElement element, string propertyName, out decimal value)
    {
        value = default;
        if (!element.TryGetProperty(propertyName, out var raw))
        {
            return false;
        }

        if (raw.ValueKind == JsonValueKind.Number)
        {
            // Fails for JSON numbers outside the decimal range.
            return raw.TryGetDecimal(out value);
        }

        if (raw.ValueKind == JsonValueKind.String)
        {
            // Float style with invariant culture allows a sign, a '.' point, an exponent and
            // surrounding whitespace, but not thousands separators. For example, "1.5e2" parses to
            // 150.
            return decimal.TryParse(raw.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        return false;
    }

    private static bool TryGetDecimalWithFallback(JsonElement element, string propertyName, string fallbackPropertyName, out decimal value)
    {
        // The fallback is read only when the primary property is absent. A primary that is present
        // but unparseable returns false without trying the fallback.
        if (!element.TryGetProperty(propertyName, out _))
        {
            return TryGetDecimal(element, fallbackPropertyName, out value);
        }

        return TryGetDecimal(element, propertyName, out value);
    }

    private static bool TryGetTrimmedString(JsonElement element, string propertyName, out string value)
    {
        value = string.Empty;
        if (!element.TryGetProperty(propertyName, out var property)
            || property.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var text = property.GetString();
        // Whitespace-only text counts as missing, and value stays string.Empty.
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        value = text.Trim();
        return true;
    }

    private static bool TryGetLong(JsonElement element, string propertyName, out long value)
    {
        value = 0L;
        if (!element.TryGetProperty(propertyName, out var raw))
        {
            return false;
        }

        bool parsed;
        if (raw.ValueKind == JsonValueKind.Number)
        {
            // Non-integer numbers such as 1.5 fail here. Strings use Integer style, which allows a
            // sign and surrounding whitespace but no decimal point.
            parsed = raw.TryGetInt64(out value);
        }
        else if (raw.ValueKind == JsonValueKind.String)
        {
            parsed = long.TryParse(raw.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
        else
        {
            return false;
        }

        if (!parsed)
        {
            return false;
        }

        return true;
    }

    private static long? GetOptionalLong(JsonElement element, string propertyName)
    {
        if (!TryGetLong(element, propertyName, out var rawValue))
        {
            return null;
        }

        return rawValue;
    }

    private static int? GetOptionalInt(JsonElement element, string propertyName)
    {
        var value = GetOptionalLong(element, propertyName);
        if (value == null)
        {
            return null;
        }

        // Values outside the int range give null instead of being truncated; for example,
        // 3000000000 gives null.
        if (value < int.MinValue)
        {
            return null;
        }

        if (value > int.MaxValue)
        {
            return null;
        }

        return (int)value.Value;
    }

    private static string? GetStringOrNull(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        // Numbers come back as their raw JSON text, so 12.50 stays "12.50". Non-blank strings are
        // returned untrimmed. Blank strings, null, booleans, arrays and objects give null.
        return property.ValueKind switch
        {
            JsonValueKind.String when string.IsNullOrWhiteSpace(property.GetString()) => null,
            JsonValueKind.String => property.GetString(),
            JsonValueKind.Number => property.GetRawText(),
            _ => null
        };
    }

    private static IReadOnlyList<int>? GetIntArray(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property)
            || property.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // Entries that ReadNullableInt gives no value for are dropped. An empty result becomes
        // null, so an absent array and an array with no usable entries look the same to callers.
        var values = property.EnumerateArray()
            .Select(entry => ChannelDelegates.Instance.ReadNullableInt(entry))
           .Where(value => value.HasValue)
            .Select(value => value!.Value)
            .ToArray();

        return values.Length == 0 ? null : values;
    }

    private void CloseSocket()
    {
        socket.Abort();
        socket.Dispose();
    }

    public void Dispose()
    {
        // A second call returns at once.
        if (disposeRequested)
        {
            return;
        }

        disposeRequested = true;
        // Shutdown is signalled before the abort so that the running loops see cancellation.
        shutdownSource.Cancel();

        gate.Wait();
        try
        {
            socket.Abort();
        }
        finally
        {
            gate.Release();
        }

        try
        {
            // Blocks until the receive task finishes, and ignores any exception it ends with.
            receiveTask?.GetAwaiter().GetResult();
        }
        catch
        {
        }

        // Runs only after the receive task has ended, so the socket is disposed only after that
        // task no longer waits on it.
        CloseSocket();
        shutdownSource.Dispose();
    }

    private sealed class PendingRequest
    {
        public PendingRequest(string[] channels, DateTime startUtc)
        {
            Channels = channels;
            StartUtc = startUtc;
            // A set copy of the channels using ordinal comparison, so duplicate names collapse
            // into one and case matters.
            Remaining = new HashSet<string>(channels, StringComparer.Ordinal);
            // Continuations run asynchronously, so completing this task does not run the awaiting
            // code inline on the thread that completes it.
            Completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            BufferedEvents = [];
        }

        public string[] Channels { get; }
        public DateTime StartUtc { get; }
        public HashSet<string> Remaining { get; }
        public bool Abandoned { get; set; }
        public TaskCompletionSource Completion { get; }
        public List<JsonElement> BufferedEvents { get; }
    }

    private record struct ChannelState(
        DateTime SubscribedUtc,
        DateTime? LastEventUtc);

    private readonly record struct ReceivedMessage(
        byte[] Payload,
        long ReceivedAt);
}
