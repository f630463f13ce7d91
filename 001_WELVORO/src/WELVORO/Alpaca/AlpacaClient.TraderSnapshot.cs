/*
 * Builds a trader snapshot from the equity field of the account route, and streams historical bars
 * as trendbars. GetTraderSnapshotAsync reads its data through GetJsonAsync, which wraps the route
 * in a RequestBuilder, sends it through the retry helper, turns a failed response into an API
 * exception and parses the body as JSON. GetTrendbarsAsync looks up the symbol's ticker, fetches
 * one-day bars for D1 and one-minute bars for any other period, then yields them in timestamp
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient
{
    /// <summary>
    /// Fetches the trader account snapshot (balance + account metadata).
    /// </summary>
    private async Task<ProtoOATrader> GetTraderSnapshotAsync(CancellationToken cancellationToken)
    {
        // Fails before any request is sent if the client has been disposed.
        ObjectDisposedException.ThrowIf(isDisposed, this);
        var trader = new ProtoOATrader
        {
            CtidTraderAccountId = AccountId,
            MoneyDigits = 2u
        };

        // The document is disposed when the method exits, so the balance must be read from it
        // before returning.
        using var document = await GetJsonAsync(Resources.Messages.AccountRoute(), null, cancellationToken).ConfigureAwait(false);
        var balance = GetRequiredDecimal(document.RootElement, Resources.Messages.EquityField());
        // The scale of 2 digits matches the MoneyDigits value of 2 set above, so changing one
        // without the other would misstate the balance.
        trader.Balance = ToRelativePriceUnits(balance, 2);

        return trader;
    }

    private async Task<JsonDocument> GetJsonAsync(
        string route,
        IReadOnlyDictionary<string, string> query,
        CancellationToken cancellationToken)
    {
        var requestBuilder = new RequestBuilder
        {
            baseUrl = route,
            query = query
        };

        // A factory is passed instead of a message because an HttpRequestMessage cannot be sent
        // twice, so each retry can build a fresh one.
        var response = await SendWithRetryAsync(new Func<HttpRequestMessage>(requestBuilder.BuildRequest), cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccess)
        {
            throw BuildApiException(response.Payload, response.StatusCode);
        }

        // A blank body is replaced with a resource payload, because JsonDocument.Parse throws on
        // empty input.
        var payload = string.IsNullOrWhiteSpace(response.Payload)
            ? Resources.Messages.EmptyResponsePayload()
            : response.Payload;
        return JsonDocument.Parse(payload);
    }

    public async IAsyncEnumerable<ProtoOATrendbar> GetTrendbarsAsync(
        long symbolId,
        long fromTimestampMs,
        long toTimestampMs,
        ProtoOATrendbarPeriod period,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var symbol = GetPositionSymbol(symbolId);
        // Both bounds are Unix milliseconds and become UTC DateTime values for the data service.
        var from = DateTimeOffset.FromUnixTimeMilliseconds(fromTimestampMs).UtcDateTime;
        var to = DateTimeOffset.FromUnixTimeMilliseconds(toTimestampMs).UtcDateTime;

        // Every period except D1 fetches one-minute bars, so an H1 request gets minute bars and
        // not hourly bars.
        IReadOnlyList<Bar> bars = period != ProtoOATrendbarPeriod.D1
            ? await dataService.GetHistoricalBarsAsync(symbol.Symbol.Ticker, "1Min", from, to, cancellationToken).ConfigureAwait(false)
            : await dataService.GetHistoricalBarsAsync(symbol.Symbol.Ticker, "1Day", from, to, cancellationToken).ConfigureAwait(false);

        // All bars are fetched before the first yield, and cancellation is then checked once per
        // bar.
        foreach (var bar in bars.OrderBy(bar => bar.TimestampUtc))
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return ToProtoOATrendbar(bar, PriceDigits);
        }
    }
}
