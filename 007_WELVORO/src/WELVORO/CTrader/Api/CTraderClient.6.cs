using WELVORO.Core.Configuration;
using WELVORO.Core.Connectors;
using WELVORO.CTrader.Messages.OpenApiCommonMessages;
using WELVORO.CTrader.Messages.OpenApiMessages;
using WELVORO.Data;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenAPI.Net;
using OpenAPI.Net.Auth;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable {
    /// <summary>
    /// Sends one tick-data request and retries failures up to 15 attempts in total. Cancellation,
    /// including the receive timeout below, is rethrown at once and never retried.
    /// </summary>
    private async Task<List<(long Timestamp, long Tick)>> GetTickDataPageAsync(
        long symbolId,
        ProtoOAQuoteType quoteType,
        long fromTimestamp,
        long toTimestamp,
        Func<int> receiveTimeoutMs,
        CancellationToken cancellationToken) {
        ProtoOAGetTickDataRes? resp = null;
        for (int attempts = 0; attempts < 15; attempts++) {
            try {
                var req = new ProtoOAGetTickDataReq {
                    CtidTraderAccountId = _accountId,
                    SymbolId = symbolId,
                    Type = quoteType,
                    FromTimestamp = fromTimestamp,
                    ToTimestamp = toTimestamp
                };
                // The waiter is registered before the request is sent so a fast reply cannot
                // arrive unobserved.
                var receiveTask = WaitForResponseAsync<ProtoOAGetTickDataRes>(ProtoOAPayloadType.ProtoOaGetTickdataRes, cancellationToken);
                await SendAsync(req, ProtoOAPayloadType.ProtoOaGetTickdataReq, cancellationToken);
                // A zero or negative timeout from the delegate means the 90-second default. The
                // delegate may be called twice, once to test and once to read.
                int timeoutMs = receiveTimeoutMs() <= 0 ? 90_000 : receiveTimeoutMs();
                using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeoutMs));
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
                resp = await receiveTask.WaitAsync(linked.Token);
                break;
            }
            catch (OperationCanceledException) {
                // The linked token covers the receive timeout, so a timed-out wait ends here
                // instead of being retried.
                throw;
            }
            catch {
                // The 15th failure (attempts == 14) propagates the original exception.
                if (attempts >= 14) {
                    throw;
                }
                // Linear backoff of 200, 400, … 2800 ms, which is 21 s of waiting across 14
                // retries.
                await Task.Delay(200 * (attempts + 1), cancellationToken);
            }
        }
        // Reaching this line means the loop broke with a response, because every other path
        // throws.
        return ExtractTickPairs(resp!, fromTimestamp, toTimestamp);
    }

    /// <summary>
    /// Returns one page. The caller drives paging from HasMore.
    /// </summary>
    public async Task<CTraderDealHistoryPage> GetDealHistoryPageAsync(long fromTimestamp, long toTimestamp, int pageSize, CancellationToken cancellationToken = default) {
        var req = new ProtoOADealListReq {
            CtidTraderAccountId = _accountId,
            FromTimestamp = fromTimestamp,
            ToTimestamp = toTimestamp,
            MaxRows = (int)Math.Clamp(pageSize, 1, int.MaxValue)
        };
        var receiveTask = WaitForResponseAsync<ProtoOADealListRes>(ProtoOAPayloadType.ProtoOaDealListRes, cancellationToken);
        await SendAsync(req, ProtoOAPayloadType.ProtoOaDealListReq, cancellationToken);
        // Throws TimeoutException after 60 s.
        var resp = await receiveTask.WaitAsync(TimeSpan.FromSeconds(60), cancellationToken);
        return new CTraderDealHistoryPage {
            Deals = resp.Deal,
            HasMore = resp.HasMore
        };
    }

    /// <summary>
    /// Walks the range in inclusive 7-day windows. Inside each window the cursor moves past the
    /// latest returned timestamp until a short or final page. An empty range (from &gt; to) returns
    /// an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ProtoOADepositWithdraw>> GetCashFlowHistoryAsync(long fromTimestamp, long toTimestamp, CancellationToken cancellationToken = default) {
        const int maxTypedRows = 1000;
        const int windowDays = 7;
        const long dayMilliseconds = 24L * 60L * 60L * 1000L;
        var operations = new Dictionary<(uint MoneyDigits, long Id), ProtoOADepositWithdraw>();
        var windowStart = fromTimestamp;
        while (windowStart <= toTimestamp) {
            // Near long.MaxValue, adding 7 days would overflow, so the window is taken to run to
            // toTimestamp.
            var windowEnd = windowStart > long.MaxValue - dayMilliseconds * windowDays
                ? toTimestamp
                : Math.Min(toTimestamp, windowStart + dayMilliseconds * windowDays);
            long nextExchangeFrom = windowStart;
            while (nextExchangeFrom <= windowEnd) {
                var request = new ProtoOACashFlowHistoryListReq {
                    CtidTraderAccountId = _accountId,
                    FromTimestamp = nextExchangeFrom,
                    ToTimestamp = windowEnd,
                    MaxRows = maxTypedRows,
                    OperationTypeFilter = { ProtoOAChangeBalanceType.Deposit, ProtoOAChangeBalanceType.Withdraw }
                };
                var receiveTask = WaitForResponseAsync<ProtoOACashFlowHistoryListRes>(ProtoOAPayloadType.ProtoOaCashFlowHistoryListRes, cancellationToken);
                await SendAsync(request, ProtoOAPayloadType.ProtoOaCashFlowHistoryListReq, cancellationToken);
                var response = await receiveTask.WaitAsync(TimeSpan.FromSeconds(60), cancellationToken)
                    ?? throw new IOException("Invalid response from ProtoOACashFlowHistoryListRes.");
                // More rows than MaxRows means the paging assumptions no longer hold.
                if (response.DepositWithdraw.Count > maxTypedRows) {
                    throw new IOException("cTrader returned more cash-flow rows than the requested 1000-row page size.");
                }
                foreach (var operation in response.DepositWithdraw) {
                    // Rows are checked against the whole requested range, not the current window.
                    ValidateCashFlowHistoryOperation(operation, fromTimestamp, toTimestamp);
                    // Keyed by scale and id. Overlapping pages may repeat a row. Byte-identical
                    // repeats are skipped and differing ones throw.
                    var key = (operation.MoneyDigits, operation.BalanceHistoryId);
                    if (operations.TryGetValue(key, out var existing)) {
                        if (existing.ToByteArray().SequenceEqual(operation.ToByteArray())) {
                            continue;
                        }
                        throw new IOException($"cTrader returned conflicting cash-flow rows for BalanceHistoryId {operation.BalanceHistoryId}.");
                    }
                    operations.Add(key, operation);
                }
                if (response.DepositWithdraw.Count == 0) {
                    break;
                }
                var exchangeTimestamps = response.DepositWithdraw.Select(operation => operation.ChangeBalanceTimestamp).Distinct().ToArray();
                var latestTimestamp = exchangeTimestamps.Max();
                // Once the page reaches the window end, no later cursor exists in this window. A
                // page holding 1000 distinct timestamps there cannot show whether more rows were
                // cut off.
                if (latestTimestamp >= windowEnd) {
                    if (exchangeTimestamps.Length == maxTypedRows) {
                        throw new IOException("cTrader returned 1000 cash-flow rows for one timestamp in the requested window; exact retrieval is ambiguous.");
                    }
                    break;
                }
                // The next request starts 1 ms after the newest row seen.
                nextExchangeFrom = latestTimestamp + 1;
            }
            // The windows are inclusive, so the next one starts 1 ms after this one ends.
            if (windowEnd == toTimestamp) {
                break;
            }
            windowStart = windowEnd + 1;
        }
        // Output is ordered by timestamp, then by id, whatever order the windows arrived in.
        return operations.Values
            .OrderBy(operation => operation.ChangeBalanceTimestamp)
            .ThenBy(operation => operation.BalanceHistoryId)
            .ToList();
    }

    /// <summary>
    /// Throws InvalidDataException on any missing, non-positive, unknown or out-of-range field. The
    /// id is checked first so that later messages can name it.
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
        // Rejects numeric values that the generated enum does not define.
        if (!Enum.IsDefined(operation.OperationType)) {
            throw new InvalidDataException($"cTrader cash-flow operation {operation.BalanceHistoryId} has unknown operation_type {(int)operation.OperationType}.");
        }
        if (operation.ChangeBalanceTimestamp < requestedFromTimestamp || operation.ChangeBalanceTimestamp > requestedToTimestamp) {
            throw new InvalidDataException(
                $"cTrader cash-flow operation {operation.BalanceHistoryId} is outside the requested window: " +
                $"{operation.ChangeBalanceTimestamp}, requested {requestedFromTimestamp}–{requestedToTimestamp}.");
        }

        // The results are discarded. These calls only apply the scale check.
        _ = ScaleCashFlowMoney(operation.Balance, operation.MoneyDigits);
        _ = ScaleCashFlowMoney(operation.Delta, operation.MoneyDigits);
    }

    /// <summary>
    /// Divides by 10^moneyDigits in decimal. For example, raw 123456 with 2 digits gives 1234.56.
    /// The cap of 18 keeps the divisor exact within decimal.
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
    /// Streams bars from fromTimestamp to toTimestamp. Each next request starts one period after
    /// the newest bar seen.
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
                CtidTraderAccountId = _accountId,
                SymbolId = symbolId,
                Period = period,
                FromTimestamp = currentFrom,
                ToTimestamp = toTimestamp
            };

            var receiveTask = WaitForResponseAsync<ProtoOAGetTrendbarsRes>(ProtoOAPayloadType.ProtoOaGetTrendbarsRes, cancellationToken);
            await SendAsync(req, ProtoOAPayloadType.ProtoOaGetTrendbarsReq, cancellationToken);
            var resp = await receiveTask.WaitAsync(TimeSpan.FromSeconds(60), cancellationToken);
            {
                // An empty page ends the stream.
                if (resp.Trendbar == null || resp.Trendbar.Count == 0) break;
                long largestTimestamp = 0;
                foreach (var bar in resp.Trendbar) {
                    long timestamp = (long)((resp.TimestampInMinutes * 60L + (long)bar.UtcTimestampInMinutes) * 1000L);
                    // Bars outside the requested range are not yielded but still advance the
                    // cursor.
                    if (timestamp >= fromTimestamp && timestamp <= toTimestamp) {
                        yield return bar;
                    }
                    if (timestamp > largestTimestamp) {
                        largestTimestamp = timestamp;
                    }
                }

                // Stops if the cursor would not move forward, which prevents requesting the same
                // page forever.
                if (largestTimestamp <= currentFrom) break;
                currentFrom = largestTimestamp + GetPeriodMilliseconds(period);

                // Pauses 200 ms between pages.
                await Task.Delay(200, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Reads field 7 straight from the raw payload. Other fields are skipped, and if field 7
    /// repeats, the last value wins. If it is absent, the result is false.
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
            // Field 7 is accepted only as a varint bool.
            if (WireFormat.GetTagWireType(tag) != WireFormat.WireType.Varint) {
                throw new InvalidDataException("cTrader returned a has_more field with an unexpected wire type.");
            }
            hasMore = input.ReadBool();
        }
        return hasMore;
    }

    /// <summary>
    /// Yields each page as it arrives and keeps every yielded row in rows. The boundary pass uses
    /// them to emit only unseen (timestamp, tick) pairs.
    /// </summary>
    public async IAsyncEnumerable<(long Timestamp, long Tick)> GetTickDataAsync(
        long symbolId,
        ProtoOAQuoteType quoteType,
        long fromTimestamp,
        long toTimestamp,
        [EnumeratorCancellation] CancellationToken cancellationToken = default) {
        // Always 0, so every page uses the 90-second default timeout.
        Func<int> receiveTimeoutMs = static () => 0;
        var rows = new List<(long Timestamp, long Tick)>();
        var requestedFrom = fromTimestamp;
        while (true) {
            cancellationToken.ThrowIfCancellationRequested();
            var chunk = await GetTickDataPageAsync(
                symbolId,
                quoteType,
                fromTimestamp,
                toTimestamp,
                receiveTimeoutMs,
                cancellationToken);
            rows.AddRange(chunk);
            foreach (var point in chunk) {
                yield return point;
            }
            // A page with fewer than 1000 rows is taken as the last one.
            if (chunk.Count < 1000) {
                yield break;
            }
            var exchangeReportedHasMore = fromTimestamp < toTimestamp;
            var exchangeTimestamps = chunk.Select(static point => point.Timestamp).Distinct().ToArray();
            var latestTimestamp = exchangeTimestamps.Max();
            if (exchangeTimestamps.Length == 1 && exchangeTimestamps[0] == requestedFrom) {
                throw new InvalidOperationException(
                    "cTrader returned 1000 tick-data rows for one timestamp and no pagination cursor; " +
                    "the server-side chunk may have been truncated, but this response provides no later " +
                    "cursor to prove whether additional rows exist at that instant.");
            }
            // When no has_more flag was captured, the stream continues while fromTimestamp <
            // toTimestamp.
            var remoteHasMore = _lastGetTickDataHasMore ?? exchangeReportedHasMore;

            if (!remoteHasMore && latestTimestamp <= toTimestamp) {
                yield break;
            }
            if (latestTimestamp >= toTimestamp && exchangeTimestamps.Length >= 2) {
                break;
            }
            // The next page starts at the newest timestamp, not one past it.
            fromTimestamp = latestTimestamp;
        }

        long boundary = toTimestamp;
        // Up to 10 boundary requests, 350 ms apart. The pass ends when a request adds no new
        // pairs. If all attempts keep adding pairs, it throws.
        for (int attempt = 0; attempt < 10; attempt++) {
            cancellationToken.ThrowIfCancellationRequested();
            var boundarySeconds = Math.DivRem(boundary, 1000L, out var remainder);
            var boundaryDay = checked((int)(boundarySeconds / 86400L)) * 86400000L;
            boundaryDay += remainder;
            var exactRows = await GetTickDataPageAsync(
                symbolId,
                quoteType,
                boundaryDay,
                boundaryDay,
                receiveTimeoutMs,
                cancellationToken);
            var exactBoundary = exactRows.Where(point => point.Timestamp == boundary).ToArray();
            var atOrBeforeExactDay = exactRows.Where(point => point.Timestamp <= boundaryDay).ToArray();

            if (exactBoundary.Length > 0 || atOrBeforeExactDay.Length != 1) {
                var boundaryRows = _lastGetTickDataHasMore == true ? exactRows : exactBoundary;
                // A pair counts as seen only if both timestamp and tick match.
                var missing = boundaryRows.Where(point =>
                    !rows.Any(existing => existing.Timestamp == point.Timestamp && existing.Tick == point.Tick))
                    .OrderBy(point => point.Timestamp)
                    .ThenBy(point => point.Tick)
                    .ToArray();
                rows.AddRange(missing);
                foreach (var point in missing) {
                    yield return point;
                }
                if (missing.Length == 0) {
                    yield break;
                }
                boundary = missing.Max(point => point.Timestamp);
            }

            await Task.Delay(350, cancellationToken);
        }
        throw new InvalidOperationException(
            "cTrader continued returning tick rows at the same timestamp cursor after " +
            "boundary retrieval; additional rows may remain.");
    }

    /// <summary>
    /// The first entry is absolute, and later entries are deltas added to the running totals. For
    /// example, timestamps 1000, -5, -3 give 1000, 995, 992. Checked addition throws
    /// OverflowException on overflow.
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
            absoluteTimestamp = first ? tick.Timestamp : checked(absoluteTimestamp + tick.Timestamp);
            absoluteTick = first ? tick.Tick : checked(absoluteTick + tick.Tick);
            // The accepted range is half-open: from inclusive, to exclusive.
            if (absoluteTimestamp < requestedFromTimestamp || absoluteTimestamp >= requestedToTimestamp) {
                throw new InvalidDataException(
                    $"cTrader returned tick data at absolute timestamp {absoluteTimestamp}, outside the requested " +
                    $"{requestedFromTimestamp}–{requestedToTimestamp} interval.");
            }
            // Absolute timestamps must not increase, so rows arrive newest first.
            if (previousAbsoluteTimestamp is not null && absoluteTimestamp > previousAbsoluteTimestamp.Value) {
                throw new InvalidDataException(
                    "cTrader returned tick data with a non-monotonic absolute timestamp sequence.");
            }
            previousAbsoluteTimestamp = absoluteTimestamp;
            points.Add((absoluteTimestamp, absoluteTick));
            first = false;
        }
        // Reversed so callers receive ascending timestamps.
        points.Reverse();
        return points;
    }

    public static decimal ConvertPrice(long rawValue, int digits) {
        return WELVORO.Engine.Native.NativeEngine.ConvertProviderPrice(rawValue, digits);
    }

    public static decimal ConvertRelativePrice(long relativeValue) {
        return WELVORO.Engine.Native.NativeEngine.ConvertCTraderRelativePrice(relativeValue);
    }

    /// <summary>
    /// Months are a fixed 30 days: 30 × 86,400,000 = 2,592,000,000 ms. That exceeds int.MaxValue,
    /// hence the L suffix. Unlisted periods throw.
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
