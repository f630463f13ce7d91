/*
 * Fetches two kinds of account data from the Alpaca REST API: crypto fee activity records and a
 * daily equity series. FetchCryptoFeeActivitiesAsync requests pages of at most 100 records in
 * ascending order. It uses the last id of each page as the next page token and validates every
 * record. It stops on an empty or short page or when maxCount is reached, then passes the list to
 * ReconcileFeeActivities. GetDailyEquityAsync widens the start back to market-local midnight,
 * clamps the end to the clock, and parses the portfolio-history reply against the caller's
 * original bounds.
 */
using System.Globalization;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient
    : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource,
      ILiveBrokerEquityHistorySource, IDisposable,
      ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource,
      ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate,
      ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource,
      ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
      ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
      ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    public async Task<IReadOnlyList<AlpacaCryptoFeeActivity>> FetchCryptoFeeActivitiesAsync(
        long startUnixMilliseconds,
        long endExclusiveUnixMilliseconds,
        int maxCount,
        CancellationToken cancellationToken)
    {
        // When UseCrypto is false, this throws before any argument check or request is made.
        if (!UseCrypto)
        {
            throw new NotSupportedException(
                "ALPACA_CRYPTO_FILLS_UNAVAILABLE: Alpaca v1beta3 account-activity fills listing supports options activity events only; it does not expose cryptocurrency fills (verified against https://docs.alpaca.markets/reference/cryptoactivitybyactiontype-1).");
        }

        // The window must be positive and non-empty, with the end strictly after the start, and
        // maxCount must be 1 to 2000; for example, start 1000 with end 1000 is rejected.
        if (startUnixMilliseconds <= 0L
            || endExclusiveUnixMilliseconds <= startUnixMilliseconds
            || maxCount < 1
            || maxCount > 2000)
        {
            throw new ArgumentOutOfRangeException(
                "endpointExclusiveUnixMilliseconds",
                "The activity API accepts only whole-millisecond UTC window bounds.");
        }

        DateTimeOffset fromTime = DateTimeOffset.FromUnixTimeMilliseconds(startUnixMilliseconds);
        DateTimeOffset toTime = DateTimeOffset.FromUnixTimeMilliseconds(endExclusiveUnixMilliseconds);
        var activities = new List<AlpacaCryptoFeeActivity>();
        // Ids are tracked across all pages, so an id that repeats on any page aborts the whole
        // fetch.
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        string? pageToken = null;

        while (activities.Count < maxCount)
        {
            // Each page asks only for what is still missing; with maxCount 250 the pages request
            // 100, 100, then 50.
            int pageSize = Math.Min(100, maxCount - activities.Count);
            using JsonDocument document = await GetJsonAsync(
                "activity/CFEE", new Dictionary<string, string>
                {
                    ["direction"] = "asc",
                    ["after"] = fromTime.ToString("O", CultureInfo.InvariantCulture),
                    ["until"] = toTime.ToString("O", CultureInfo.InvariantCulture),
                    ["activity_types"] = "CFEE",
                    ["page_size"] = pageSize.ToString(CultureInfo.InvariantCulture),
                    ["page_token"] = pageToken!
                }, cancellationToken).ConfigureAwait(false);

            JsonElement root = document.RootElement;
            // A page longer than the requested size is rejected in the same way as a root that is
            // not an array.
            if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() > pageSize)
            {
                throw new AlpacaApiException("Alpaca crypto-fee activity response root must be a JSON array.");
            }

            if (root.GetArrayLength() == 0)
            {
                break;
            }

            foreach (JsonElement element in root.EnumerateArray())
            {
                string id = GetRequiredString(element, "id", "crypto-fee id");
                if (!seenIds.Add(id))
                {
                    throw new AlpacaApiException("Alpaca crypto-fee activity object must have string id.");
                }

                string activityType = GetRequiredString(element, "activity_type", "activity_type");
                // Only the CFEE and CSD activity types are accepted, and any other type throws.
                if (activityType != "CFEE" && activityType != "CSD")
                {
                    throw new AlpacaApiException("Alpaca crypto-fee activity transaction_time is missing or malformed.");
                }

                // The date field takes precedence over transaction_time, and TransactionTimeUtc
                // keeps only the date value, so it stays null when occurredAt came from
                // transaction_time.
                DateTime? transactionTime = ReadNullableUtcTimestamp(element, "date");
                DateTime occurredAt = transactionTime
                    ?? ReadNullableUtcTimestamp(element, "transaction_time")
                    ?? throw new AlpacaApiException(
                        "Alpaca crypto-fee activity object must have unique non-empty id.");
                decimal? netAmount = GetOptionalDecimal(element, "net_amount");
                decimal? postBalance = GetOptionalDecimal(element, "post_balance");
                // At least one of net_amount or post_balance must parse, and either one alone is
                // enough.
                if (!netAmount.HasValue && !postBalance.HasValue)
                {
                    throw new AlpacaApiException(
                        "Alpaca crypto-fee activity post_balance is missing or malformed; the source must not infer account truth.");
                }

                activities.Add(new AlpacaCryptoFeeActivity(
                    id,
                    activityType,
                    occurredAt,
                    GetOptionalString(element, "net_amount"),
                    netAmount,
                    GetOptionalDecimal(element, "per_share_amount"),
                    postBalance,
                    GetOptionalString(element, "description"),
                    GetOptionalString(element, "symbol"),
                    GetOptionalString(element, "status"),
                    GetOptionalString(element, "order_id")) { TransactionTimeUtc = transactionTime });
                // After the loop, this holds the id of the page's last record, which becomes the
                // token for the next request.
                pageToken = id;
            }

            // A full page triggers another request, and the loop ends on an empty page, a short
            // page or the count cap.
            if (root.GetArrayLength() < pageSize)
            {
                break;
            }
        }

        // The flag is true when fewer than maxCount records were gathered, meaning the loop ended
        // on an empty or short page rather than at the cap.
        ReconcileFeeActivities(activities, activities.Count < maxCount);
        return activities;
    }

    public async Task<IReadOnlyList<LiveBrokerEquityPoint>> GetDailyEquityAsync(
        DateTime startUtc,
        DateTime endExclusiveUtc,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        startUtc = ToUtcKind(startUtc);
        endExclusiveUtc = ToUtcKind(endExclusiveUtc);
        // Equal bounds are accepted, and only a reversed interval throws.
        if (endExclusiveUtc < startUtc)
        {
            throw new ArgumentOutOfRangeException(
                "endpointExclusiveUsdUtc",
                "equity-history interval is empty; historical marks must remain queryable before adding points.");
        }

        DateTime nowUtc = ToUtcKind(utcClock());
        // A window ending in the future is queried only up to the current clock time.
        DateTime queryEndUtc = endExclusiveUtc < nowUtc ? endExclusiveUtc : nowUtc;
        // For example, in a market zone at UTC-5, a start of 15:30 UTC is 10:30 local; its local
        // midnight converts back to 05:00 UTC, and that becomes the query start.
        DateTime marketStart = TimeZoneInfo.ConvertTimeFromUtc(startUtc, marketTimeZone);
        DateTime queryStartUtc = TimeZoneInfo.ConvertTimeToUtc(marketStart.Date, marketTimeZone);
        // Since queryStartUtc never exceeds startUtc, this happens only when the clock is earlier
        // than the start day's market midnight, and it returns empty without sending a request.
        if (queryEndUtc < queryStartUtc)
        {
            return Array.Empty<LiveBrokerEquityPoint>();
        }

        using JsonDocument document = await GetJsonAsync(
            "account/portfolio/history", new Dictionary<string, string>
            {
                ["timeframe"] = "1D",
                ["date_start"] = FormatDateTime(queryStartUtc),
                ["date_end"] = FormatDateTime(queryEndUtc)
            }, cancellationToken).ConfigureAwait(false);
        // The parser receives the caller's original bounds, not the widened start or the clamped
        // end used for the request.
        return ParseEquityHistory(document.RootElement, startUtc, endExclusiveUtc);
    }
}
