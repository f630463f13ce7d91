using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using WELVORO.Core.Concurrency;
using WELVORO.Core.Models;
using Orders;
using Trade = Orders.Trade;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService
{
    /// <summary>Stock bars, all symbols in one request; relative to the market-data base address.</summary>
    private const string BarsPath = "/v2/stocks/bars";

    static AlpacaDataService()
    {
        keyedAsyncLock = new KeyedAsyncLock(StringComparer.OrdinalIgnoreCase);
        ClientCache = new ConcurrentDictionary<string, RequestRateLimiter>(StringComparer.Ordinal);
        sharedHandler = new SocketsHttpHandler();
    }

    /// <summary>
    /// Tick timeframes download trades, daily ones daily bars and every other timeframe minute bars,
    /// as GetHistoryArchivePath maps them.
    /// </summary>
    private Task<long> DownloadHistoryAsync(
        Symbol symbol,
        string resolutionName,
        Timeframe resolution,
        DateTime fromDateUtc,
        DateTime toDateUtc,
        CancellationToken cancellationToken)
    {
        if (resolution.IsTick)
            return DownloadTradesAsync(symbol, fromDateUtc, toDateUtc, cancellationToken);
        return resolution == Timeframe.Daily
            ? DownloadBarsAsync(symbol, "1Day", AlpacaDownloadResolution.Daily, fromDateUtc, toDateUtc, cancellationToken)
            : DownloadBarsAsync(symbol, "1Min", AlpacaDownloadResolution.Minute, fromDateUtc, toDateUtc, cancellationToken);
    }

    /// <summary>Crypto trades of one symbol over the range, in time order, each trade id once.</summary>
    private async Task<IReadOnlyList<Trade>> FetchTradesAsync(
        string symbol,
        DateTime start,
        DateTime end,
        CancellationToken cancellationToken)
    {
        var collector = new BarsRequestState
        {
            StartTime = start,
            EndTime = end,
            TradesById = new Dictionary<long, Trade>()
        };

        await StreamBarsAsync(
            symbol,
            "trades",
            collector.StartTime,
            collector.EndTime,
            null,
            collector.ParseTrade,
            cancellationToken).ConfigureAwait(false);

        return collector.TradesById.Values
            .OrderBy(static trade => trade.TimestampUtc)
            .ThenBy(static trade => trade.TradeId)
            .ToArray();
    }

    /// <summary>A crypto trade as a stock-style trade; the fractional size is kept in crypto quantity units.</summary>
    private static Trade2 ToTrade(Trade trade) =>
        new(trade.TimestampUtc, trade.Price, CryptoQuantityEncoding.Encode(trade.Size), trade.TradeId, null);

    /// <summary>
    /// The exchange's trading sessions between two dates, with their open and close converted from
    /// exchange time to UTC.
    /// </summary>
    private async Task<IReadOnlyList<TradingSession>> GetCalendarAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        using var document = await GetJsonAsync("/v2/calendar", new Dictionary<string, string>
        {
            ["start"] = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["end"] = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        }, cancellationToken).ConfigureAwait(false);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Alpaca calendar response must be an array.");

        var exchangeTime = FindEasternTimeZone();
        var sessions = new List<TradingSession>();
        foreach (var day in document.RootElement.EnumerateArray())
        {
            var date = DateOnly.ParseExact(ReadRequiredProperty(day, "date", "Alpaca calendar"), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var open = TimeOnly.ParseExact(ReadRequiredProperty(day, "open", "Alpaca calendar"), "HH:mm", CultureInfo.InvariantCulture);
            var close = TimeOnly.ParseExact(ReadRequiredProperty(day, "close", "Alpaca calendar"), "HH:mm", CultureInfo.InvariantCulture);
            sessions.Add(new TradingSession(
                date,
                TimeZoneInfo.ConvertTimeToUtc(date.ToDateTime(open), exchangeTime),
                TimeZoneInfo.ConvertTimeToUtc(date.ToDateTime(close), exchangeTime)));
        }
        return sessions;
    }

    /// <summary>Keeps the response headers of the request it is handed to.</summary>
    private sealed class AlpacaRequestState
    {
        public Dictionary<string, string> headers;

        internal void CopyHeaders(HttpResponseMessage response)
        {
            foreach (var header in response.Headers)
                headers[header.Key] = string.Join(",", header.Value);
        }
    }

    /// <summary>Fetches one batch of symbols' bars and adds them to the shared results.</summary>
    private sealed partial class FetchContext
    {
        public AlpacaDataService Service;
        public string Timeframe;
        public DateTime FromUtc;
        public DateTime ToUtc;
        public Dictionary<string, List<AlpacaOhlcv>> Results;

        private async Task FetchSymbolsAsync(string[] symbols, CancellationToken cancellationToken)
        {
            var bars = await Service.FetchOhlcvBySymbolsAsync(symbols, Timeframe, FromUtc, ToUtc, Service.HistoryFeed, cancellationToken).ConfigureAwait(false);
            lock (Results)
            {
                foreach (var (symbol, list) in bars)
                    Results[symbol] = list;
            }
        }
    }
}
