/*
 * Pages through Binance's /api/v3/klines endpoint and yields checked candles one at a time as an
 * async stream for one symbol, interval and time window. Each request asks for the span from a
 * moving cursor up to endTime. Rows at or before the last yielded open time are skipped, so
 * overlapping pages never yield a candle twice. The cursor then moves one unit past the last
 * yielded open time. Rows outside the window or with inconsistent prices throw BinanceApiException
 * and end the stream.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

using WELVORO.Core.LiveBroker;

using App.Serialization;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource
{
    public async IAsyncEnumerable<BinanceKline> StreamKlinesAsync(
        string symbol,
        string interval,
        long startTime,
        long endTime,
        [EnumeratorCancellation] CancellationToken cancellationToken = default
    )
    {
        // Any interval not in this fixed set is refused before any request is sent.
        if (!new[]
        {
            "1s", "1m", "3m", "5m", "15m", "30m",
            "1h", "2h", "4h", "6h", "8h", "12h",
            "1d", "3d", "1w", "1M"
        }.Contains(interval))
            throw new ArgumentException("Invalid interval", nameof(interval));

        var si = await GetSymbolByNameAsync(symbol, cancellationToken).ConfigureAwait(false);

        long currentTime = startTime;
        // Starting one below startTime lets a row opening exactly at startTime pass the duplicate
        // check on the first page.
        long lastStartTime = startTime - 1;

        while (currentTime <= endTime)
        {
            using var doc = await SendRequestAsync(
                HttpMethod.Get,
                "/api/v3/klines",
                new Dictionary<string, string>
                {
                    ["symbol"] = si.Symbol,
                    ["interval"] = interval,
                    ["startTime"] = currentTime.ToString(CultureInfo.InvariantCulture),
                    ["endTime"] = endTime.ToString(CultureInfo.InvariantCulture),
                    ["timeZone"] = "0"
                },
                false,
                cancellationToken
            ).ConfigureAwait(false);

            var data = doc.RootElement;
            int count = 0;

            foreach (var k in data.EnumerateArray())
            {
                long openTime = k[0].GetInt64();

                // Rows already yielded by an earlier page are skipped here.
                if (openTime <= lastStartTime)
                    continue;

                // Example: with cursor 60001 and endTime 120000, a row opening at 60000 was
                // already skipped above, but one opening at 180000 throws.
                if (openTime < currentTime || openTime > endTime)
                    throw new BinanceApiException("Unexpected future kline", 0, 0, null, false, null);

                var kline = new BinanceKline(
                    OpenTime: openTime,
                    Open: JsonElementExtensions.ParseDecimal(k[1]),
                    High: JsonElementExtensions.ParseDecimal(k[2]),
                    Low: JsonElementExtensions.ParseDecimal(k[3]),
                    Close: JsonElementExtensions.ParseDecimal(k[4]),
                    Volume: JsonElementExtensions.ParseDecimal(k[5]),
                    CloseTime: k[6].GetInt64()
                );

                // Prices must be positive, Open and Close must lie within Low..High, volume must
                // be non-negative, and CloseTime must not precede OpenTime.
                if (kline.Open <= 0 ||
                    kline.High <= 0 ||
                    kline.Low <= 0 ||
                    kline.Close <= 0 ||
                    kline.Volume < 0 ||
                    kline.High < kline.Low ||
                    kline.Open < kline.Low || kline.Open > kline.High ||
                    kline.Close < kline.Low || kline.Close > kline.High ||
                    kline.CloseTime < kline.OpenTime)
                    throw new BinanceApiException("Invalid kline from exchange", 0, 0, null, false, null);

                lastStartTime = openTime;
                count++;

                yield return kline;
            }

            // A page with no new rows ends the stream, so the loop cannot repeat the same request
            // forever.
            if (count == 0)
                yield break;

            // A response shorter than 1000 rows is taken as the last page.
            if (data.GetArrayLength() < 1000)
                yield break;

            // Example: last open 60000 gives a next startTime of 60001. checked throws
            // OverflowException instead of wrapping past long.MaxValue.
            currentTime = checked(lastStartTime + 1);
        }
    }
}
