/*
 * Adds lock-free event subscription and response parsing to the Alpaca client. Depth and
 * trade-print subscriptions swap delegate lists with compare-and-exchange instead of a lock. JSON
 * bodies are turned into ordered daily equity points and signed cash-flow records. Dates are
 * converted between Unix seconds, the market time zone and UTC. Small helpers read optional
 * decimals leniently, accept three-letter uppercase codes, coerce DateTime kinds to UTC and format
 * with the invariant culture.
 */
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
namespace WELVORO.Alpaca
{
    public sealed partial class AlpacaClient : System.IDisposable,
        ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
        ILiveBrokerAccountValuesSource,
        ILiveBrokerEquityHistorySource,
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
        public event System.EventHandler<DepthSnapshot>? DepthUpdated
        {
            // Lock-free add: combine the handler with a snapshot of the list and publish it only
            // if the field still holds that snapshot. If another thread changed the field in
            // between, CompareExchange returns the newer list and the loop retries against it, so
            // no concurrent subscription is lost.
            add
            {
                var current = this.depthUpdatedHandlers;
                while (true)
                {
                    var snapshot = current;
                    var combined = System.Delegate.Combine(snapshot, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.depthUpdatedHandlers, (System.EventHandler<DepthSnapshot>?)combined, snapshot);
                    if (object.ReferenceEquals(current, snapshot))
                        break;
                }
            }
            // Remove uses the same retry loop as add. Delegate.Remove leaves the list unchanged
            // when the handler was never subscribed, so that case just writes back the same value
            // and exits.
            remove
            {
                var current = this.depthUpdatedHandlers;
                while (true)
                {
                    var snapshot = current;
                    var reduced = System.Delegate.Remove(snapshot, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.depthUpdatedHandlers, (System.EventHandler<DepthSnapshot>?)reduced, snapshot);
                    if (object.ReferenceEquals(current, snapshot))
                        break;
                }
            }
        }

        public event System.EventHandler<TradePrintBatch>? TradePrintsReceived
        {
            // Same compare-and-exchange retry pattern as DepthUpdated, applied to the trade-print
            // handler list.
            add
            {
                var current = this.tradePrintsReceivedHandlers;
                while (true)
                {
                    var snapshot = current;
                    var combined = System.Delegate.Combine(snapshot, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.tradePrintsReceivedHandlers, (System.EventHandler<TradePrintBatch>?)combined, snapshot);
                    if (object.ReferenceEquals(current, snapshot))
                        break;
                }
            }
            remove
            {
                var current = this.tradePrintsReceivedHandlers;
                while (true)
                {
                    var snapshot = current;
                    var reduced = System.Delegate.Remove(snapshot, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.tradePrintsReceivedHandlers, (System.EventHandler<TradePrintBatch>?)reduced, snapshot);
                    if (object.ReferenceEquals(current, snapshot))
                        break;
                }
            }
        }

        /// <summary>
        /// Throws if the body is not an object. A missing or null timestamp or equity field returns
        /// an empty list instead. Those presence checks run before the array-type checks, so an
        /// absent timestamp field returns empty even when the equity field is malformed. Both
        /// arrays must have equal length and are read pairwise by index.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<LiveBrokerEquityPoint> ParseEquityHistory(
            System.Text.Json.JsonElement body,
            System.DateTime fromDateUtc,
            System.DateTime toDateUtc)
        {
            if (body.ValueKind != System.Text.Json.JsonValueKind.Object)
                throw new AlpacaApiException(Resources.Messages.t(), null, null);

            if (!body.TryGetProperty(Resources.Messages.U(), out var tsEl))
                return System.Array.Empty<LiveBrokerEquityPoint>();
            if (tsEl.ValueKind == System.Text.Json.JsonValueKind.Null)
                return System.Array.Empty<LiveBrokerEquityPoint>();
            if (!body.TryGetProperty(Resources.Messages.u(), out var eqEl))
                return System.Array.Empty<LiveBrokerEquityPoint>();
            if (eqEl.ValueKind == System.Text.Json.JsonValueKind.Null)
                return System.Array.Empty<LiveBrokerEquityPoint>();
            if (tsEl.ValueKind != System.Text.Json.JsonValueKind.Array)
                throw new AlpacaApiException(Resources.Messages.V(), null, null);
            if (eqEl.ValueKind != System.Text.Json.JsonValueKind.Array)
                throw new AlpacaApiException(Resources.Messages.V(), null, null);

            if (tsEl.GetArrayLength() != eqEl.GetArrayLength())
                throw new AlpacaApiException($"{Resources.Messages.v()}{tsEl.GetArrayLength()}{Resources.Messages.W()}{eqEl.GetArrayLength()}{Resources.Messages.w()}", null, null);

            // The map is keyed by exchange session date, so a later entry for the same date
            // overwrites an earlier one. The values come out in ascending date order.
            var buckets = new System.Collections.Generic.SortedDictionary<System.DateTime, LiveBrokerEquityPoint>();
            var timestamps = tsEl.EnumerateArray().ToArray();
            var equity = eqEl.EnumerateArray().ToArray();

            for (var i = 0; i < timestamps.Length; i++)
            {
                var eqValue = equity[i];
                // A null equity entry is skipped before its timestamp is checked, so a bad
                // timestamp next to a null equity never throws.
                if (eqValue.ValueKind == System.Text.Json.JsonValueKind.Null)
                    continue;

                var t = timestamps[i];
                if (t.ValueKind != System.Text.Json.JsonValueKind.Number || !t.TryGetInt64(out var epoch))
                    throw new AlpacaApiException(Resources.Messages.X(), null, null);

                decimal equityValue;
                var kind = eqValue.ValueKind;
                // Equity may arrive as a JSON string, parsed with the invariant culture, or as a
                // number. Booleans, objects and unparseable text all throw.
                if (kind == System.Text.Json.JsonValueKind.String)
                {
                    if (!decimal.TryParse(eqValue.GetString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var parsedEquity))
                        throw new AlpacaApiException(Resources.Messages.x(), null, null);
                    equityValue = parsedEquity;
                }
                else if (kind == System.Text.Json.JsonValueKind.Number)
                {
                    if (!eqValue.TryGetDecimal(out var numericEquity))
                        throw new AlpacaApiException(Resources.Messages.x(), null, null);
                    equityValue = numericEquity;
                }
                else
                {
                    throw new AlpacaApiException(Resources.Messages.x(), null, null);
                }

                var sessionDate = UnixSecondsToExchangeDate(epoch);
                // Each point is stamped at the session date plus MarketCloseTimeOfDay as market-zone
                // wall time, then moved to UTC; ParseNullableDate uses the same time of day so the
                // two line up.
                var recordedAtUtc = System.TimeZoneInfo.ConvertTimeToUtc(sessionDate + MarketCloseTimeOfDay, marketTimeZone);
                // Both bounds are inclusive and are compared against the close-of-session UTC
                // instant, not the raw epoch.
                if (recordedAtUtc < fromDateUtc)
                    continue;
                if (recordedAtUtc > toDateUtc)
                    continue;

                buckets[sessionDate] = new LiveBrokerEquityPoint
                {
                    TimeUtc = recordedAtUtc,
                    Equity = equityValue,
                };
            }

            return buckets.Values.ToArray();
        }

        /// <summary>
        /// Converts epoch seconds to the market zone before dropping the time. When the market zone
        /// is behind UTC, a timestamp just after midnight UTC lands on the previous calendar date.
        /// </summary>
        private static System.DateTime UnixSecondsToExchangeDate(long epochTimestamp)
        {
            return System.TimeZoneInfo
                .ConvertTimeFromUtc(System.DateTimeOffset.FromUnixTimeSeconds(epochTimestamp).UtcDateTime, marketTimeZone)
                .Date;
        }

        /// <summary>
        /// Returns null, meaning skip the entry, when the optional description equals either of two
        /// resource values, compared case-insensitively. Otherwise the amount is required and a
        /// missing one throws with the type in the message. The type is uppercased first, so the
        /// type comparisons below are effectively case-insensitive.
        /// </summary>
        private static LiveBrokerAccountCashFlow? ParseCashFlow(System.Text.Json.JsonElement root)
        {
            var type = GetRequiredString(root, Resources.Messages.g(), Resources.Messages.Y()).ToUpperInvariant();
            var rawDescription = GetOptionalString(root, Resources.Messages.y());

            if (string.Equals(rawDescription, Resources.Messages.Z(), System.StringComparison.OrdinalIgnoreCase))
                return null;
            if (string.Equals(rawDescription, Resources.Messages.z(), System.StringComparison.OrdinalIgnoreCase))
                return null;

            decimal? abs = GetOptionalDecimal(root, Resources.Messages.aA());
            if (!abs.HasValue)
                throw new AlpacaApiException(Resources.Messages.aa() + type + Resources.Messages.aB(), null, null);

            var value = abs.GetValueOrDefault();
            decimal amount;
            // Sign normalisation: one type is forced positive and another negative whatever sign
            // the payload carries, and any other type keeps its sign. For example, -250 under the
            // first type becomes 250, and 250 under the second becomes -250.
            if (type == Resources.Messages.ab())
                amount = System.Math.Abs(value);
            else if (type == Resources.Messages.aC())
                amount = -System.Math.Abs(value);
            else
                amount = value;

            return new LiveBrokerAccountCashFlow
            {
                TimeUtc = ParseTimestamp(root, type),
                Amount = amount,
                Kind = type,
            };
        }

        private static System.DateTime ParseTimestamp(System.Text.Json.JsonElement root, string type)
        {
            // Fields are tried in this order, and the first non-empty one decides. A present but
            // unparseable field throws rather than falling through to the next field.
            var fields = new[] { Resources.Messages.ac(), Resources.Messages.E(), Resources.Messages.aD() };

            foreach (var field in fields)
            {
                var text = GetOptionalString(root, field)?.Trim();
                if (string.IsNullOrEmpty(text))
                    continue;

                // Text that does not match the exact resource format is tried as a full date-time.
                // AssumeUniversal makes text without an offset count as UTC.
                if (!System.DateTime.TryParseExact(text, Resources.Messages.ad(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)
                    && System.DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var offset))
                    return offset.UtcDateTime;

                // Reached when the text matches the exact format, or when neither parse succeeded,
                // which throws naming the field. A match is read as midnight market-zone wall
                // time, not market close as in ParseNullableDate.
                if (!System.DateTime.TryParseExact(text, Resources.Messages.ad(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var localDate))
                    throw new AlpacaApiException($"{Resources.Messages.aa()}{type}{Resources.Messages.aE()}{field}{Resources.Messages.ae()}", null, null);

                return System.TimeZoneInfo.ConvertTimeToUtc(localDate, marketTimeZone);
            }

            // Every candidate field was absent or blank.
            throw new AlpacaApiException(Resources.Messages.aa() + type + Resources.Messages.aF(), null, null);
        }
        /// <summary>
        /// Null, blank or non-matching text yields null instead of throwing. A valid date is pinned
        /// to market close in the market zone and then converted to UTC, matching the stamps
        /// ParseEquityHistory produces.
        /// </summary>
        private static System.Nullable<System.DateTime> ParseNullableDate(string? value)
        {
            var text = value?.Trim();
            if (!System.DateOnly.TryParseExact(text, Resources.Messages.ad(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
                return null;
            return System.TimeZoneInfo.ConvertTimeToUtc(date.ToDateTime(System.TimeOnly.FromTimeSpan(AlpacaClient.MarketCloseTimeOfDay), System.DateTimeKind.Unspecified), AlpacaClient.marketTimeZone);
        }

        /// <summary>
        /// Lenient reader that never throws. A number that fits in decimal or a numeric string
        /// parsed with the invariant culture is returned. An absent field, JSON null, a boolean or
        /// unparseable text all yield null.
        /// </summary>
        private static System.Nullable<decimal> ReadOptionalDecimal(System.Text.Json.JsonElement node, string fieldName)
        {
            if (!node.TryGetProperty(fieldName, out var value))
                return null;
            if (value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetDecimal(out var number))
                return number;
            if (value.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var text = value.GetString();
                if (decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var numberFromString))
                    return numberFromString;
            }

            return null;
        }

        /// <summary>
        /// Accepts only exactly three ASCII letters after trimming and uppercasing. For example "
        /// usd " becomes "USD", while "us" or "U$D" give null.
        /// </summary>
        private static string? NormalizeUpper(string? currency)
        {
            var trimmed = currency?.Trim().ToUpperInvariant();
            if (trimmed == null) return null;
            if (trimmed.Length != 3 || !System.Linq.Enumerable.All(trimmed, char.IsAsciiLetterUpper))
                return null;

            return trimmed;
        }

        /// <summary>
        /// Local values are shifted to UTC. Unspecified values are only relabelled as UTC, so 10:00
        /// Unspecified stays 10:00 rather than being converted from any zone.
        /// </summary>
        private static System.DateTime ToUtcKind(System.DateTime value)
        {
            return value.Kind switch
            {
                System.DateTimeKind.Utc => value,
                System.DateTimeKind.Local => value.ToUniversalTime(),
                _ => System.DateTime.SpecifyKind(value, System.DateTimeKind.Utc),
            };
        }

        /// <summary>
        /// Uses the invariant culture so the output does not depend on the current thread culture.
        /// </summary>
        private static string FormatDateTime(System.DateTime value)
        {
            return value.ToString(Resources.Messages.af(), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
