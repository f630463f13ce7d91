/*
 * Wraps cTrader Open API requests for deal history, cash-flow records, trendbars and tick data,
 * and turns their raw integer values into decimals and millisecond timestamps. Deal history is
 * fetched one page per call, while trendbars are paged inside a single async stream that keeps
 * requesting until the window is covered. The static helpers check cash-flow records, rebuild
 * delta-encoded tick sequences, read a paging flag straight from a protobuf payload, and map bar
 * periods to fixed lengths in milliseconds.
 */
using WELVORO.Core.Configuration;
using WELVORO.Data;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenAPI.Net;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable {

    /// <summary>
    /// Fetches a single page, so paging across the window is left to the caller through the
    /// returned HasMore flag. A pageSize of zero or below is clamped to 1 row.
    /// </summary>
    public async Task<CTraderDealHistoryPage> GetDealHistoryPageAsync(long fromTimestamp, long toTimestamp, int pageSize, CancellationToken cancellationToken = default) {
        var req = new ProtoOADealListReq {
            CtidTraderAccountId = configuration.AccountId,
            FromTimestamp = fromTimestamp,
            ToTimestamp = toTimestamp,
            MaxRows = (int)Math.Clamp(pageSize, 1, int.MaxValue)
        };
        var resp = await SendAsync<ProtoOADealListRes>(req, ProtoOAPayloadType.ProtoOaDealListReq, cancellationToken, 60);
        return new CTraderDealHistoryPage(resp.Deal, resp.HasMore);
    }

    /// <summary>
    /// Rejects a cash-flow record by throwing InvalidDataException at the first failed check, so
    /// any record that passes has every field that later conversion reads.
    /// </summary>
    public static void ValidateCashFlowHistoryOperation(
        ProtoOADepositWithdraw operation,
        long requestedFromTimestamp,
        long requestedToTimestamp) {
        if (!operation.HasBalanceHistoryId || operation.BalanceHistoryId <= 0) {
            throw new InvalidDataException("cTrader cash-flow operation is missing balance_history_id.");
        }
        if (!operation.HasOperationType) {
            throw new InvalidDataException($"cTrader cash-flow operation {operation.BalanceHistoryId} is missing operation_type.");
        }
        if (!operation.HasBalance || !operation.HasDelta || !operation.HasChangeBalanceTimestamp) {
            throw new InvalidDataException($"cTrader cash-flow operation {operation.BalanceHistoryId} is missing balance, delta or change_balance_timestamp.");
        }
        if (!operation.HasBalanceVersion || operation.BalanceVersion <= 0) {
            throw new InvalidDataException($"cTrader cash-flow operation {operation.BalanceHistoryId} has a missing or non-positive balance_version.");
        }
        if (!operation.HasMoneyDigits || operation.MoneyDigits > 18) {
            throw new InvalidDataException($"cTrader cash-flow operation {operation.BalanceHistoryId} has missing or unsupported money_digits.");
        }
        if (!Enum.IsDefined(operation.OperationType)) {
            throw new InvalidDataException($"cTrader cash-flow operation {operation.BalanceHistoryId} has unknown operation_type {(int)operation.OperationType}.");
        }
        // Both window bounds are inclusive, so a record stamped exactly at requestedToTimestamp is
        // accepted.
        if (operation.ChangeBalanceTimestamp < requestedFromTimestamp || operation.ChangeBalanceTimestamp > requestedToTimestamp) {
            throw new InvalidDataException(
                $"cTrader cash-flow operation {operation.BalanceHistoryId} is outside the requested window: " +
                $"{operation.ChangeBalanceTimestamp}, requested {requestedFromTimestamp}–{requestedToTimestamp}.");
        }

        // The scaled values are discarded; these calls only run the same conversion that callers
        // apply to the record.
        _ = ScaleCashFlowMoney(operation.Balance, operation.MoneyDigits);
        _ = ScaleCashFlowMoney(operation.Delta, operation.MoneyDigits);
    }

    /// <summary>
    /// Builds 10^moneyDigits as a decimal and divides by it, so raw 123456 with 2 digits gives
    /// 1234.56, and 0 digits returns the raw value unchanged. The cap of 18 keeps the divisor
    /// within decimal's exact range.
    /// </summary>
    public static decimal ScaleCashFlowMoney(long rawValue, uint moneyDigits) {
        if (moneyDigits > 18) {
            throw new InvalidDataException($"Unsupported cash-flow money_digits scale: {moneyDigits}.");
        }
        decimal divisor = 1;
        for (uint index = 0; index < moneyDigits; index++) {
            divisor *= 10;
        }
        return rawValue / divisor;
    }

    /// <summary>
    /// Streams bars in [fromTimestamp, toTimestamp] by re-requesting from just past the newest bar
    /// seen. Bars from a page are yielded as they arrive, before the next request is sent.
    /// </summary>
    public async IAsyncEnumerable<ProtoOATrendbar> GetTrendbarsAsync(
        long symbolId,
        ProtoOATrendbarPeriod period,
        long fromTimestamp,
        long toTimestamp,
        [EnumeratorCancellation] CancellationToken cancellationToken = default) {
        long currentFrom = fromTimestamp;
        while (currentFrom <= toTimestamp) {
            var req = new ProtoOAGetTrendbarsReq {
                CtidTraderAccountId = configuration.AccountId,
                SymbolId = symbolId,
                Period = period,
                FromTimestamp = currentFrom,
                ToTimestamp = toTimestamp
            };

            var resp = await SendAsync<ProtoOAGetTrendbarsRes>(req, ProtoOAPayloadType.ProtoOaGetTrendbarsReq, cancellationToken, 60);
            {
                // An empty page ends the stream even if currentFrom has not reached toTimestamp
                // yet.
                if (resp.Trendbar == null || resp.Trendbar.Count == 0) break;
                long largestTimestamp = 0;
                foreach (var bar in resp.Trendbar) {
                    // Bars carry minutes since the epoch, so 1000 minutes becomes 60,000,000 ms.
                    // The bar is yielded only if that value falls inside the original window.
                    long timestamp = (long)bar.UtcTimestampInMinutes * 60000L;
                    if (timestamp >= fromTimestamp && timestamp <= toTimestamp) {
                        yield return bar;
                    }
                    if (timestamp > largestTimestamp) {
                        largestTimestamp = timestamp;
                    }
                }

                // Stops when a page brings no bar newer than currentFrom, which would otherwise
                // request the same range forever.
                if (largestTimestamp <= currentFrom) break;
                // The newest bar counts even when it fell outside the window. For example, with M5
                // and a newest bar at 600,000 ms, the next request starts at 900,000.
                currentFrom = largestTimestamp + GetPeriodMilliseconds(period);

                // Waits 200 ms between pages. Cancellation during the wait throws instead of
                // ending the stream quietly.
                await Task.Delay(200, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Scans the raw payload for field 7 without decoding the whole message, and skips every other
    /// field. If the field appears more than once, the last value wins; if it is absent or the
    /// payload is empty, the result is false.
    /// </summary>
    internal static bool ReadHasMoreFlag(ByteString payload) {
        using var input = new CodedInputStream(payload.ToByteArray());
        bool hasMore = false;
        uint tag;
        while ((tag = input.ReadTag()) != 0) {
            if (WireFormat.GetTagFieldNumber(tag) != 7) {
                input.SkipLastField();
                continue;
            }
            if (WireFormat.GetTagWireType(tag) != WireFormat.WireType.Varint) {
                throw new InvalidDataException("cTrader returned a has_more field with an unexpected wire type.");
            }
            hasMore = input.ReadBool();
        }
        return hasMore;
    }

    /// <summary>
    /// Decodes delta-encoded ticks: the first entry is absolute and each later entry is added to
    /// the running totals. The input must run newest-first, and the output is returned
    /// oldest-first. An empty response yields an empty list.
    /// </summary>
    private static List<(long Timestamp, long Tick)> ExtractTickPairs(
        ProtoOAGetTickDataRes response,
        long requestedFromTimestamp,
        long requestedToTimestamp) {
        var points = new List<(long Timestamp, long Tick)>(response.TickData.Count);
        long absoluteTimestamp = 0;
        long absoluteTick = 0;
        long? previousAbsoluteTimestamp = null;
        bool first = true;
        foreach (var tick in response.TickData) {
            // Deltas of 1000, -10 and -5 give timestamps 1000, 990 and 985. The checked addition
            // throws OverflowException instead of wrapping.
            absoluteTimestamp = first ? tick.Timestamp : checked(absoluteTimestamp + tick.Timestamp);
            absoluteTick = first ? tick.Tick : checked(absoluteTick + tick.Tick);
            // Unlike the trendbar window, this window is half-open, so a tick exactly at
            // requestedToTimestamp is rejected.
            if (absoluteTimestamp < requestedFromTimestamp || absoluteTimestamp >= requestedToTimestamp) {
                throw new InvalidDataException(
                    $"cTrader returned tick data at absolute timestamp {absoluteTimestamp}, outside the requested " +
                    $"{requestedFromTimestamp}–{requestedToTimestamp} interval.");
            }
            // Only an increase is rejected, so equal consecutive timestamps pass.
            if (previousAbsoluteTimestamp is not null && absoluteTimestamp > previousAbsoluteTimestamp.Value) {
                throw new InvalidDataException(
                    "cTrader returned tick data with a non-monotonic absolute timestamp sequence.");
            }
            previousAbsoluteTimestamp = absoluteTimestamp;
            points.Add((absoluteTimestamp, absoluteTick));
            first = false;
        }
        // Reverses the newest-first list, so 1000, 990, 985 becomes 985, 990, 1000.
        points.Reverse();
        return points;
    }

    /// <summary>
    /// All conversion happens in the native engine; both arguments pass through unchanged.
    /// </summary>
    public static decimal ConvertPrice(long rawValue, int digits) {
        return WELVORO.Engine.Native.NativeEngine.ConvertProviderPrice(rawValue, digits);
    }

    public static decimal ConvertRelativePrice(long relativeValue) {
        return WELVORO.Engine.Native.NativeEngine.ConvertCTraderRelativePrice(relativeValue);
    }

    /// <summary>
    /// Each length is fixed, so Mn1 always counts as 30 days of 86,400,000 ms. Any unlisted period
    /// throws, which stops GetTrendbarsAsync only after its first page has already been yielded.
    /// </summary>
    public static long GetPeriodMilliseconds(ProtoOATrendbarPeriod period) => period switch {
        ProtoOATrendbarPeriod.M1 => 60_000,
        ProtoOATrendbarPeriod.M2 => 120_000,
        ProtoOATrendbarPeriod.M3 => 180_000,
        ProtoOATrendbarPeriod.M4 => 240_000,
        ProtoOATrendbarPeriod.M5 => 300_000,
        ProtoOATrendbarPeriod.M10 => 600_000,
        ProtoOATrendbarPeriod.M15 => 900_000,
        ProtoOATrendbarPeriod.M30 => 1_800_000,
        ProtoOATrendbarPeriod.H1 => 3_600_000,
        ProtoOATrendbarPeriod.H4 => 14_400_000,
        ProtoOATrendbarPeriod.H12 => 43_200_000,
        ProtoOATrendbarPeriod.D1 => 86_400_000,
        ProtoOATrendbarPeriod.W1 => 604_800_000,
        ProtoOATrendbarPeriod.Mn1 => 2_592_000_000L,
        _ => throw new NotSupportedException($"Unsupported cTrader trendbar period: {period}.")
    };
}
