/*
 * Supports the Alpaca client's HTTP and order plumbing: it works out retry delays for throttled
 * responses, builds relative request URIs, and creates client order ids that can carry a
 * 16-hex-digit tag taken from a command id. CreateClientOrderId embeds the tag that ExtractTag
 * pulls from a "client_id:" segment, and ParseBrokerTag reads it back from a WELVORO-prefixed id
 * in that same "client_id:" form. HashOrderId maps Alpaca's string order ids to positive longs,
 * which ResolveOrderLabel uses to look up pending protection state before falling back to the
 * order's own client id. Order-error events reach each subscriber in isolation.
 */
namespace WELVORO.Alpaca
{
    using WELVORO.Core.LiveBroker;
    using Orders;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net.WebSockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Logging.Abstractions;

    using OpenAPI.Net;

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
        /// <summary>
        /// Alias of StaleDataThreshold: reading or setting this static budget reads or sets that
        /// same value, so changing one changes the other for every client instance.
        /// </summary>
        internal static TimeSpan ThrottledReadRetryBudget
        {
            get
            {
                return StaleDataThreshold;
            }
            set
            {
                StaleDataThreshold = value;
            }
        }

        private void InvokeOrderErrorHandlers(ProtoOAOrderErrorEvent evt)
        {
            // The subscriber list is snapshotted once, so handlers added or removed during
            // dispatch do not affect this round, and a null event gives an empty loop.
            Delegate[] handlers = this.orderErrorEventHandler?.GetInvocationList() ?? Array.Empty<Delegate>();
            for (int i = 0; i < handlers.Length; i++)
            {
                EventHandler<ProtoOAOrderErrorEvent> handler = (EventHandler<ProtoOAOrderErrorEvent>)handlers[i];
                // Each handler is invoked separately and its exception is logged and swallowed, so
                // one throwing subscriber neither stops later subscribers nor reaches the caller.
                try
                {
                    handler(this, evt);
                }
                catch (Exception ex)
                {
                    this.logger?.LogError(ex, "Alpaca OrderErrorEvent subscriber threw for error code {ErrorCode}.", evt.ErrorCode);
                }
            }
        }

        /// <summary>
        /// Picks the wait before retrying a throttled request from these sources in order: a
        /// positive Retry-After delta, a future Retry-After date, an X-RateLimit-Reset header in
        /// Unix seconds, and finally exponential backoff. The result is capped at 15 seconds, then
        /// at maxDelay, and then floored at 50 ms. The floor runs last, so a maxDelay below 50 ms
        /// still yields 50 ms.
        /// </summary>
        internal static TimeSpan ResolveRetryDelay(HttpResponseMessage response, int attempt, TimeSpan maxDelay)
        {
            TimeSpan? delay = null;

            RetryConditionHeaderValue retryAfter = response.Headers.RetryAfter;

            if (retryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
            {
                delay = delta;
            }
            else if (retryAfter?.Date is { } date && date > DateTimeOffset.UtcNow)
            {
                delay = date - DateTimeOffset.UtcNow;
            }
            else if (response.Headers.TryGetValues("X-RateLimit-Reset", out IEnumerable<string> resetHeaders)
                     && long.TryParse(resetHeaders.FirstOrDefault(), NumberStyles.None, CultureInfo.InvariantCulture, out long resetEpoch))
            {
                // NumberStyles.None accepts only plain digits, so a signed, spaced or fractional
                // reset value skips this branch. A reset time already in the past counts as zero,
                // and 0 to 999 ms of random jitter is added so callers sharing one reset time do
                // not all retry together.
                TimeSpan toEpoch = DateTimeOffset.FromUnixTimeSeconds(resetEpoch) - DateTimeOffset.UtcNow;
                TimeSpan positive = toEpoch > TimeSpan.Zero ? toEpoch : TimeSpan.Zero;
                delay = positive + TimeSpan.FromMilliseconds(Random.Shared.Next(0, 1000));
            }

            if (!delay.HasValue)
            {
                // Fallback is 500 ms times 2^attempt, with the exponent held at 5. Attempt 0 gives
                // 500 ms and attempt 3 gives 4 s. Attempt 5 or more gives 16 s, which the 15 s cap
                // below cuts down.
                delay = TimeSpan.FromMilliseconds(500 * Math.Pow(2, Math.Min(attempt, 5)));
            }

            if (delay > TimeSpan.FromSeconds(15))
            {
                delay = TimeSpan.FromSeconds(15);
            }

            if (delay > maxDelay)
            {
                delay = maxDelay;
            }

            if (delay < TimeSpan.FromMilliseconds(50))
            {
                return TimeSpan.FromMilliseconds(50);
            }

            return delay.Value;
        }

        private static bool IsRetryableStatus(HttpStatusCode statusCode)
        {
            // Only 429 Too Many Requests and 503 Service Unavailable count as retryable; every
            // other status, including other 5xx codes, does not.
            return statusCode == HttpStatusCode.TooManyRequests || statusCode == HttpStatusCode.ServiceUnavailable;
        }

        /// <summary>
        /// Uses the same Retry-After precedence as ResolveRetryDelay, but without the rate-limit
        /// reset header or jitter, and with a 250 ms base whose exponent is not capped. Every
        /// result passes through CapTimeout.
        /// </summary>
        private static TimeSpan ComputeRetryAfterDelay(RetryConditionHeaderValue retryAfter, int attempt)
        {
            if (retryAfter != null)
            {
                if (retryAfter.Delta is { } delta && delta > TimeSpan.Zero)
                {
                    return CapTimeout(delta);
                }

                if (retryAfter.Date is { } date)
                {
                    TimeSpan untilDate = date - DateTimeOffset.UtcNow;
                    if (untilDate > TimeSpan.Zero)
                    {
                        return CapTimeout(untilDate);
                    }
                }
            }

            // Example: attempt 3 gives 250 × 8 = 2000 ms before CapTimeout. A Retry-After date
            // that has already passed also falls through to this backoff.
            return CapTimeout(TimeSpan.FromMilliseconds(250 * Math.Pow(2, attempt)));
        }

        private static Uri BuildRequestUri(string path, IReadOnlyDictionary<string, string> query)
        {
            // Leading slashes are stripped, so when this relative URI is resolved against a base
            // URI it appends to the base path rather than replacing it.
            var builder = new StringBuilder(path.TrimStart('/'));

            if (query != null)
            {
                // Pairs whose value is null or whitespace are dropped, and keys and values are
                // percent-escaped. If nothing is left, no '?' is appended.
                string[] pairs = query
                    .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
                    .Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}")
                    .ToArray();
                if (pairs.Length > 0)
                {
                    builder.Append('?');
                    builder.Append(string.Join('&', pairs));
                }
            }

            return new Uri(builder.ToString(), UriKind.Relative);
        }

        /// <summary>
        /// Maps an Alpaca order id to a stable long. The id is trimmed and upper-cased, so case and
        /// surrounding spaces do not matter. It is then hashed with SHA-256, and the first eight
        /// bytes are read as an Int64.
        /// </summary>
        private long HashOrderId(string alpacaOrderId)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(alpacaOrderId.Trim().ToUpperInvariant()));
            // Masking the sign bit makes the value non-negative, and a zero result becomes 1, so
            // the returned id is always at least 1.
            long id = BitConverter.ToInt64(hash, 0) & long.MaxValue;

            return id == 0 ? 1 : id;
        }

        /// <summary>
        /// Builds a client order id of at most 48 characters from a prefix and the caller's
        /// requested id. When commandId carries a valid client_id tag, that tag is added too,
        /// followed by random hex.
        /// </summary>
        private static string CreateClientOrderId(string requestedClientOrderId, string commandId, bool alternatePrefix = false)
        {
            string prefix = alternatePrefix ? "AMMX" : "WELVORO";
            // Only the ASCII letters, digits and hyphens of the requested id are kept; every other
            // character is removed.
            string requested = string.IsNullOrWhiteSpace(requestedClientOrderId)
                ? string.Empty
                : string.Concat(requestedClientOrderId.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-'));

            string id;
            if (string.IsNullOrWhiteSpace(requested))
            {
                id = prefix;
            }
            else if (!alternatePrefix && requested.StartsWith("WELVORO", StringComparison.OrdinalIgnoreCase))
            {
                // A requested id already starting with WELVORO is kept as is rather than prefixed
                // twice. With the alternate prefix, such an id is still prefixed with AMMX.
                id = requested;
            }
            else
            {
                id = prefix + "-" + requested;
            }

            string tag = ExtractTag(commandId);
            if (tag == null)
            {
                // Untagged form: the id is cut to 31 characters, then a hyphen and 16 hex
                // characters from a new GUID are appended, for at most 48 characters.
                int maxLength = 31;
                if (id.Length > maxLength)
                {
                    id = id.Substring(0, maxLength);
                }

                string suffix = Guid.NewGuid().ToString("N").Substring(0, 16);
                return id + "-" + suffix;
            }

            // ExtractTag only returns 16-character tags, so this leaves 46 - 16 - 1 - 6 = 23
            // characters for the id.
            int available = 46 - tag.Length - 1 - 6;
            if (id.Length > available)
            {
                id = id.Substring(0, available);
            }

            // Trailing hyphens left by truncation are trimmed, so the id runs straight into the
            // "i:" marker.
            id = id.TrimEnd('-');
            // Example: a 23-char id gives 48 - 23 - 2 - 16 - 1 = 6 suffix chars, for 48 in total.
            // A bare "WELVORO" gets the full 16, for 38 in total.
            int remaining = 48 - id.Length - 2 - tag.Length - 1;
            int suffixLength = Math.Min(16, remaining);
            string taggedSuffix = Guid.NewGuid().ToString("N").Substring(0, suffixLength);
            // The tagged layout id + "i:" + tag + "-" + suffix is what ParseBrokerTag reads back.
            return $"{id}i:{tag}-{taggedSuffix}";
        }

        /// <summary>
        /// Returns the lower-cased 16-hex-digit value of the first "client_id:" segment in a
        /// semicolon-separated string, or null. Only that first segment is checked: if it is
        /// malformed, null is returned even when a later segment would be valid.
        /// </summary>
        private static string ExtractTag(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            string[] parts = value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                if (!part.StartsWith("client_id:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string id = part["client_id:".Length..].Trim();
                return id.Length != 16 || id.Any(c => !char.IsAsciiHexDigit(c)) ? null : id.ToLowerInvariant();
            }
            return null;
        }

        /// <summary>
        /// Reverses the tagged CreateClientOrderId layout: it takes the 16 characters after the
        /// last "i:" and returns them as "client_id:" plus the tag, the form ExtractTag reads. Ids
        /// not starting with WELVORO, including AMMX ones, give null.
        /// </summary>
        private static string ParseBrokerTag(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            if (!value.StartsWith("WELVORO", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string marker = "i:";
            int markerIndex = value.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
            int start = markerIndex + marker.Length;
            int end = start + 16;
            // The character after the 16 tag characters must exist and be the hyphen before the
            // random suffix. A missing marker or a value too short to hold this returns null.
            if (markerIndex < 0 || end >= value.Length)
            {
                return null;
            }
            if (value[end] != '-')
            {
                return null;
            }
            string tag = value[start..end];
            if (tag.Any(c => !char.IsAsciiHexDigit(c)))
            {
                return null;
            }
            return "client_id:" + tag.ToLowerInvariant();
        }

        /// <summary>
        /// Prefers the non-blank label stored in pendingOrders under the hashed order id, so the
        /// lookup only works if pendingOrders is keyed by HashOrderId. Otherwise it returns the
        /// order's ClientOrderId, or an empty string when that is null.
        /// </summary>
        private string ResolveOrderLabel(OrderSnapshot order)
        {
            long orderId = this.HashOrderId(order.AlpacaOrderId);
            if (this.pendingOrders.TryGetValue(orderId, out ProtectionState state)
                && !string.IsNullOrWhiteSpace(state.Label))
            {
                return state.Label;
            }
            return order.ClientOrderId ?? string.Empty;
        }
    }
}
