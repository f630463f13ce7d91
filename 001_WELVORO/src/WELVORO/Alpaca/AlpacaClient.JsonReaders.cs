/*
 * Reads and validates the JSON messages that arrive over the client's WebSocket streams and builds
 * the exceptions and retry delays that go with them. ParseJsonDocument turns raw text into a
 * document, and the typed getters then pull required or optional values out of its elements. Any
 * missing, mistyped or out-of-range value throws WebSocketException, so a caller gets either valid
 * data or an exception. The class also keeps helpers for building sorted lists of symbol names and
 * comparing them, for releasing readiness waiters, and for computing reconnect backoff.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Orders;
using WebSocketErrors;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// Compares three pairs of arrays in order, element by element, ignoring case. Arrays of
    /// different lengths never match, and the checks stop at the first pair that differs.
    /// </summary>
    private static bool AllArraysMatchIgnoreCase(string[] first, string[] firstOther, string[] second, string[] secondOther, string[] third, string[] thirdOther)
    {
        if (!first.AsSpan().SequenceEqual(firstOther, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!second.AsSpan().SequenceEqual(secondOther, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }
        return third.AsSpan().SequenceEqual(thirdOther, StringComparer.OrdinalIgnoreCase);
    }

    private string[] GetAllSymbolNames()
    {
        // Joins the cached names with tickers looked up for depth subscriptions and order symbols.
        // It removes case-insensitive duplicates, keeping the first one seen, so cached names win
        // over looked-up ones. The ordinal sort gives a fixed order, so two snapshots can be
        // compared position by position.
        return SymbolNamesById.Values.Concat<string>(depthSubscriptions.Keys.Select<long, string>(new Func<long, string>(GetSymbolTicker))).Concat<string>(OrderSymbolIds.Keys.Select<long, string>(new Func<long, string>(GetSymbolTickerName))).Distinct<string>(StringComparer.OrdinalIgnoreCase).Order<string>(StringComparer.Ordinal).ToArray<string>();
    }

    private string[] GetOwnedSymbolNames()
    {
        // Uses the same dedupe and ordinal sort as GetAllSymbolNames, so results from the two
        // methods can be compared the same way.
        return OwnedSymbolNamesById.Values.Distinct<string>(StringComparer.OrdinalIgnoreCase).Order<string>(StringComparer.Ordinal).ToArray<string>();
    }

    private void RefreshMarketDataReadiness()
    {
        // Swaps in a fresh source before completing the old one. Code that awaited the old signal
        // resumes with true, and anyone who reads authSignal afterwards waits on the new,
        // still-pending source.
        TaskCompletionSource<bool> taskCompletionSource = authSignal;
        authSignal = CreateCompletionSource();
        taskCompletionSource.TrySetResult(true);
    }

    private void EnsureMarketDataSubscribed()
    {
        if (HasMarketDataSubscriptions)
        {
            MarkFaulted(Resources.Messages.dl());
        }
    }

    private static JsonDocument ParseJsonDocument(string json, string context)
    {
        // Text that is empty or only whitespace is rejected before parsing, so it reports the same
        // exception type as malformed JSON.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new WebSocketException(context + Resources.Messages.dM());
        }
        try
        {
            return JsonDocument.Parse(json);
        }
        catch (JsonException inner)
        {
            // Wraps the parser's JsonException so callers only need to handle WebSocketException,
            // and keeps the original as the inner exception.
            throw new WebSocketException(context + Resources.Messages.dm(), inner);
        }
    }

    private static JsonElement GetRequiredElement(JsonElement element, string propertyName, string context)
    {
        // The property must exist and must be a JSON object. A string, array or null value throws
        // just as a missing one does.
        if (element.TryGetProperty(propertyName, out JsonElement value) && value.ValueKind == JsonValueKind.Object)
        {
            return value;
        }
        throw new WebSocketException(context + Resources.Messages.dN() + propertyName + Resources.Messages.I());
    }

    private static string GetRequiredMessageString(JsonElement element, string propertyName, string context)
    {
        string value = GetOptionalMessageString(element, propertyName);
        // A value made only of whitespace counts as missing, the same as an absent or non-string
        // property.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new WebSocketException(context + Resources.Messages.dn() + propertyName + Resources.Messages.I());
        }
        return value;
    }

    private static string GetOptionalMessageString(JsonElement element, string propertyName)
    {
        // Returns null for an absent property and also for any non-string kind, such as a number
        // or JSON null.
        if (element.TryGetProperty(propertyName, out JsonElement value) && value.ValueKind == JsonValueKind.String)
        {
            return value.GetString();
        }
        return null;
    }

    private static HashSet<string> GetStringSet(JsonElement element, string propertyName)
    {
        return new HashSet<string>(GetStringList(element, propertyName), StringComparer.OrdinalIgnoreCase);
    }

    private static HashSet<string> GetOptionalStringSet(JsonElement element, string propertyName)
    {
        // An absent property gives an empty set. A property that is present but not a valid array
        // still throws inside GetStringList.
        if (!element.TryGetProperty(propertyName, out _))
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        return GetStringSet(element, propertyName);
    }

    private static List<string> GetStringList(JsonElement element, string propertyName)
    {
        // Keeps the original order. An empty array returns an empty list. Every item must be a
        // string that is not blank.
        if (element.TryGetProperty(propertyName, out JsonElement array) && array.ValueKind == JsonValueKind.Array)
        {
            List<string> list = new List<string>();
            HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JsonElement item in array.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()))
                {
                    throw new WebSocketException(string.Concat(Resources.Messages.@do(), propertyName, Resources.Messages.dP()));
                }
                string value = item.GetString();
                // Duplicates are checked without regard to case, so ["AAPL","aapl"] throws.
                // Because of this the sets built from the list always have the same count as the
                // list.
                if (!hashSet.Add(value))
                {
                    DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new DefaultInterpolatedStringHandler(55, 2);
                    defaultInterpolatedStringHandler.AppendLiteral(Resources.Messages.@do());
                    defaultInterpolatedStringHandler.AppendFormatted(propertyName);
                    defaultInterpolatedStringHandler.AppendLiteral(Resources.Messages.dp());
                    defaultInterpolatedStringHandler.AppendFormatted(value);
                    defaultInterpolatedStringHandler.AppendLiteral(Resources.Messages.I());
                    throw new WebSocketException(defaultInterpolatedStringHandler.ToStringAndClear());
                }
                list.Add(value);
            }
            return list;
        }
        throw new WebSocketException(string.Concat(Resources.Messages.dO(), propertyName, Resources.Messages.I()));
    }

    private static decimal GetPositiveDecimal(JsonElement element, string propertyName, string context)
    {
        // Uses ParseDecimal, so a quoted number such as "12.5" is accepted here. Zero and negative
        // values throw.
        decimal value = ParseDecimal(element, propertyName, context);
        if (value > 0m)
        {
            return value;
        }
        throw new WebSocketException(context + Resources.Messages.dQ() + propertyName + Resources.Messages.dq());
    }

    private static decimal GetDecimal(JsonElement element, string propertyName, string context)
    {
        // Accepts only JSON numbers. A quoted numeric string throws, unlike ParseDecimal. A number
        // too large for decimal also fails TryGetDecimal.
        if (element.TryGetProperty(propertyName, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out decimal result))
        {
            return result;
        }
        throw new WebSocketException(context + Resources.Messages.dQ() + propertyName + Resources.Messages.dR());
    }

    private static decimal GetPositiveDecimalNumber(JsonElement element, string propertyName, string context)
    {
        // Works like GetPositiveDecimal but only accepts JSON numbers. For example, 0 and -1
        // throw, while 0.01 is returned.
        decimal value = GetDecimal(element, propertyName, context);
        if (value <= 0m)
        {
            throw new WebSocketException(context + Resources.Messages.dQ() + propertyName + Resources.Messages.dr());
        }
        return value;
    }

    private static decimal ParseDecimal(JsonElement element, string propertyName, string context)
    {
        if (!element.TryGetProperty(propertyName, out JsonElement value))
        {
            throw new WebSocketException(context + Resources.Messages.dS() + propertyName + Resources.Messages.I());
        }
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out decimal number))
        {
            return number;
        }
        // Strings are parsed with the invariant culture and float styles. "1.5e2" gives 150, and
        // "1,5" does not parse as one and a half.
        if (value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal parsed))
        {
            return parsed;
        }
        throw new WebSocketException(context + Resources.Messages.dQ() + propertyName + Resources.Messages.ds());
    }

    private static long GetInt64(JsonElement element, string propertyName, string context)
    {
        // Only non-negative integers that fit in a long are accepted. A fractional number such as
        // 3.5 fails TryGetInt64, and -1 fails the range check.
        if (element.TryGetProperty(propertyName, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long result) && result >= 0L)
        {
            return result;
        }
        throw new WebSocketException(context + Resources.Messages.dQ() + propertyName + Resources.Messages.dT());
    }

    private static bool TryReadSuccessPayload(JsonElement message, out string payload)
    {
        // When the type field matches, the nested field must be an object, otherwise
        // GetRequiredElement throws. A missing payload string falls back to a default text.
        if (string.Equals(GetOptionalMessageString(message, Resources.Messages.aM()), Resources.Messages.Cc(), StringComparison.Ordinal))
        {
            JsonElement jsonElement = GetRequiredElement(message, Resources.Messages.dt(), Resources.Messages.dU());
            payload = GetOptionalMessageString(jsonElement, Resources.Messages.du()) ?? Resources.Messages.dV();
            return true;
        }
        // When the message is not a success message, payload is set to an empty string rather than
        // null.
        payload = string.Empty;
        return false;
    }

    private static bool TryReadErrorCode(JsonElement message, out int code, out string error)
    {
        if (string.Equals(GetOptionalMessageString(message, Resources.Messages.Dr()), Resources.Messages.Cc(), StringComparison.Ordinal))
        {
            // The code becomes 0 when the property is missing or the number does not fit in an
            // Int32.
            code = ((message.TryGetProperty(Resources.Messages.Cd(), out JsonElement jsonElement) && jsonElement.TryGetInt32(out int value)) ? value : 0);
            string text = GetOptionalMessageString(message, Resources.Messages.dv()) ?? Resources.Messages.dW();
            DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new DefaultInterpolatedStringHandler(38, 2);
            defaultInterpolatedStringHandler.AppendLiteral(Resources.Messages.dw());
            defaultInterpolatedStringHandler.AppendFormatted(code);
            defaultInterpolatedStringHandler.AppendLiteral(Resources.Messages.dX());
            defaultInterpolatedStringHandler.AppendFormatted(text);
            defaultInterpolatedStringHandler.AppendLiteral(Resources.Messages.By());
            // Joins the code and the text, or a fallback text, into one message for
            // BuildErrorException or for logging.
            error = defaultInterpolatedStringHandler.ToStringAndClear();
            return true;
        }
        code = 0;
        error = string.Empty;
        return false;
    }

    private static Exception BuildErrorException(int errorCode, string message, bool isRejection)
    {
        bool rejected = isRejection;
        if (!rejected)
        {
            // The unsigned subtraction is a range check: codes 400 to 406 and 409 to 410 pass. For
            // example, 404 gives 4, which is within 6, so it counts as a rejection. 408 gives 8
            // and 411 gives 2 past 409, so neither does. Negative codes wrap to large values and
            // fail both checks.
            rejected = (uint)(errorCode - 400) <= 6u || (uint)(errorCode - 409) <= 1u;
        }
        if (rejected)
        {
            // Rejections become WebSocketProtocolException, and all other codes become
            // WebSocketException, so callers can handle the two cases differently.
            return new WebSocketProtocolException(message);
        }
        return new WebSocketException(message);
    }

    private static void ValidateCloseMessage(WebSocketMessage message, string streamName)
    {
        // Only Close frames throw. Any other frame type returns normally and the caller goes on
        // processing it.
        if (message.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
        {
            DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new DefaultInterpolatedStringHandler(28, 2);
            defaultInterpolatedStringHandler.AppendLiteral(Resources.Messages.aa());
            defaultInterpolatedStringHandler.AppendFormatted(streamName);
            defaultInterpolatedStringHandler.AppendLiteral(Resources.Messages.dx());
            // A missing close status is replaced by a fallback text so the message never holds an
            // empty value.
            defaultInterpolatedStringHandler.AppendFormatted(message.CloseStatus?.ToString() ?? Resources.Messages.dY());
            defaultInterpolatedStringHandler.AppendLiteral(Resources.Messages.dy());
            // Throws the framework's System.Net.WebSockets exception, not the WebSocketException
            // type that the readers in this class throw.
            throw new System.Net.WebSockets.WebSocketException(defaultInterpolatedStringHandler.ToStringAndClear());
        }
    }

    private static TimeSpan ComputeBackoffDelay(int attempt)
    {
        // Clamping stops negative attempts from giving delays under 250 ms and stops the power
        // from growing without limit.
        int clampedAttempt = Math.Clamp(attempt, 0, 7);
        // The delay doubles from 250 ms: attempt 0 gives 250 ms, attempt 3 gives 2000 ms, and
        // attempt 7 gives 32000 ms, which is capped at 30000 ms.
        double delayMs = Math.Min(30000.0, 250.0 * Math.Pow(2.0, clampedAttempt));
        // Jitter is a factor from 0.8 up to just under 1.2, so attempt 3 waits between 1600 and
        // 2400 ms. This spreads out reconnects that start at the same time.
        double jitter = 0.8 + Random.Shared.NextDouble() * 0.4;
        // The cap is applied again after jitter, so attempt 7 waits between 24000 and 30000 ms
        // instead of reaching 36000 ms.
        return TimeSpan.FromMilliseconds(Math.Min(30000.0, delayMs * jitter));
    }
}
