/*
 * Fetches market data over HTTP for this service, with every request going through
 * GetJsonCapturedAsync on the market-data client. The daily-bars page call can capture response
 * headers through a callback and returns the raw JSON with them. The snapshot call parses the
 * response into an optional quote. The quotes call normalizes the symbol and delegates to
 * GetBarsAsync.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using Orders;
using Resources;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService : IDisposable
{
    internal async Task<AlpacaResult> GetDailyBarsPageAsync(
        string symbol,
        long startUnixNs,
        long endUnixNs,
        string feed,
        CancellationToken cancellationToken)
    {
        var context = new AlpacaRequestState();
        ObjectDisposedException.ThrowIf(disposed, this);
        // Case-insensitive, matching how HTTP header names compare; this dictionary is returned
        // with the result.
        context.headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var query = new Dictionary<string, string>
        {
            [Messages.ka()] = FormatUnixNanoseconds(startUnixNs),
            [Messages.kB()] = FormatUnixNanoseconds(checked(endUnixNs - 1L)),
            [Messages.cC()] = Messages.ms(),
            [Messages.mT()] = Messages.Ka(),
            [Messages.me()] = Messages.eP(),
            [Messages.mU()] = Messages.CI(),
            [Messages.Kb()] = feed
        };

        // Escaping keeps characters such as '/' in the symbol from splitting the URL path.
        var path = Messages.nc() + Uri.EscapeDataString(symbol) + Messages.nD();
        using var doc = await GetJsonCapturedAsync(path, query, cancellationToken, context.CopyHeaders).ConfigureAwait(false);
        // The JsonDocument is disposed on return, so its raw text is copied into a new byte array
        // first.
        return new AlpacaResult(Encoding.UTF8.GetBytes(doc.RootElement.GetRawText()), context.headers);
    }

    internal async Task<Quote2?> GetLatestSnapshotAsync(string symbol, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(symbol, Messages.D());
        // Snapshots are refused outright when the configuration selects crypto.
        if (configuration.UseCrypto)
            throw new NotSupportedException(Messages.nd());

        // " aapl " becomes "AAPL", and the parser receives this same normalized symbol.
        var sym = symbol.Trim().ToUpperInvariant();
        var extra = new Dictionary<string, string>
        {
            [Messages.me()] = configuration.ResolveMarketDataFeed(null, null)
        };

        var path = Messages.nc() + Uri.EscapeDataString(sym) + Messages.nE();
        using var doc = await GetJsonCapturedAsync(path, extra, cancellationToken, null).ConfigureAwait(false);
        // May yield null, as the nullable return type allows.
        return ParseOptionalRecord(doc.RootElement, sym);
    }

    internal async Task<IReadOnlyList<Quote2>> GetQuotesAsync(
        string symbol,
        DateTime from,
        DateTime to,
        CancellationToken cancellationToken)
    {
        // The raw symbol is also passed as the third argument.
        var lookupSymbol = TradingVenueSymbolResolver.NormalizeLookupSymbol(symbol, DataVenueId, symbol);
        var batch = await GetBarsAsync(lookupSymbol, from, to, cancellationToken).ConfigureAwait(false);
        return batch.Quotes;
    }

    private async Task<JsonDocument> GetJsonCapturedAsync(
        string relativePath,
        IReadOnlyDictionary<string, string>? queryBuilderExtra,
        CancellationToken cancellationToken,
        Action<HttpResponseMessage>? attachOnRequest) =>
        await SendJsonRequestAsync(marketDataHttp, relativePath, queryBuilderExtra, cancellationToken, attachOnRequest).ConfigureAwait(false);
}
