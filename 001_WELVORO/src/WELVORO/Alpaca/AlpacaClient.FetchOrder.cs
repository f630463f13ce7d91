/*
 * Reads open positions from the Alpaca REST API and turns them into broker-neutral values. The
 * private lookup fetches one position for a symbol id, checks that symbol, quantity, side, average
 * price and available quantity agree, and records the result with a sequence number taken before
 * the request. The public method lists all positions and builds a map from instrument id to
 * unrealized profit and loss. That map keeps only crypto symbols with a nonzero quantity and a
 * reported unrealized value. Both throw AlpacaApiException when the response shape or a field
 * value is wrong.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Orders;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Alpaca;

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
    /// Returns null when the API answers 404; otherwise returns a validated Position that has also
    /// been recorded, and throws on any other failure status.
    /// </summary>
    private async Task<Position?> FetchOrderAsync(long symbolId, CancellationToken cancellationToken) {
        var request = new OrderLookupRequest();
        var symbolEntry = this.GetPositionSymbol(symbolId);
        // The sequence is read before the request is sent, so the recorded position carries the
        // sequence as it stood when the lookup began.
        var sequence = this.CurrentSequenceNumber();
        // In crypto mode a resource-defined substring is removed from the ticker before it goes
        // into the request; otherwise the ticker is sent unchanged.
        request.OrderIdEscaped = this.apiConfiguration.UseCrypto
            ? symbolEntry.Symbol.Ticker.Replace(Resources.Messages.ak(), string.Empty, StringComparison.Ordinal)
            : symbolEntry.Symbol.Ticker;
        var response = await this.SendWithRetryAsync(request.BuildRequest, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound) {
            return null;
        }
        if (!response.IsSuccess) {
            throw BuildApiException(response.Payload, response.StatusCode);
        }
        // An empty or whitespace payload is replaced by a fallback resource string so that parsing
        // has input; a root that is not an object still throws below.
        using var payload = JsonDocument.Parse(
            string.IsNullOrWhiteSpace(response.Payload) ? Resources.Messages.Cb() : response.Payload);
        var root = payload.RootElement;
        if (root.ValueKind != JsonValueKind.Object) {
            throw new AlpacaApiException(Resources.Messages.kq());
        }

        var symbol = NormalizeSymbol(
            GetRequiredString(root, "symbol", Resources.Messages.kR()),
            GetOptionalString(root, "asset_symbol"));
        // The returned symbol is compared, ignoring case, with the full configured ticker, not
        // with the stripped form sent in the request.
        if (!string.Equals(symbol, symbolEntry.Symbol.Ticker, StringComparison.OrdinalIgnoreCase)) {
            throw new AlpacaApiException(
                $"{Resources.Messages.kr()}{symbol}{Resources.Messages.kS()}{symbolEntry.Symbol.Ticker}{Resources.Messages.I()}");
        }

        // Zero or negative quantities are rejected; the direction comes only from the side field.
        var quantity = GetRequiredDecimal2(root, Resources.Messages.N());
        if (quantity <= 0m) {
            throw new AlpacaApiException(string.Concat(Resources.Messages.ks(), symbol, Resources.Messages.kT()));
        }

        var side = GetRequiredString(root, Resources.Messages.k(), Resources.Messages.kR());
        // The side is lowercased and must match one of two resource strings, which set isLong to
        // true or false; any other value throws with the raw side in the message.
        var normalizedSide = side.ToLowerInvariant();
        bool isLong;
        if (normalizedSide == Resources.Messages.kt()) {
            isLong = true;
        } else if (normalizedSide == Resources.Messages.kU()) {
            isLong = false;
        } else {
            throw new AlpacaApiException(
                $"{Resources.Messages.ks()}{symbol}{Resources.Messages.ku()}{side}{Resources.Messages.I()}");
        }

        var averagePrice = GetDecimal(root, Resources.Messages.kV());
        if (averagePrice <= 0m) {
            throw new AlpacaApiException(string.Concat(Resources.Messages.ks(), symbol, Resources.Messages.kv()));
        }

        // Available is read as an absolute value and may be absent; for quantity 5, an available
        // value of 3 or a missing value passes, while 7 throws.
        var available = GetAbsoluteDecimalOrNull(root, Resources.Messages.kW());
        if (available.HasValue && available.Value > quantity) {
            throw new AlpacaApiException(string.Concat(Resources.Messages.ks(), symbol, Resources.Messages.kw()));
        }

        // The position is stored under the configured ticker rather than the symbol returned by
        // the API.
        var position = new Position(symbolEntry.Symbol.Ticker, quantity, averagePrice, isLong, available);
        this.RecordPosition(position, sequence);
        return position;
    }

    public async Task<IReadOnlyDictionary<long, LiveBrokerPositionUnrealizedPnl>>
        GetPositionUnrealizedPnlAsync(CancellationToken cancellationToken = default) {
        ObjectDisposedException.ThrowIf(this.isDisposed, this);
        using var document = await this.GetJsonAsync(
            "/v2/positions", null, cancellationToken).ConfigureAwait(false);
        // One clock reading stamps every entry, so all values in the map share a timestamp.
        var timestampUtc = this.utcClock();
        var result = new Dictionary<long, LiveBrokerPositionUnrealizedPnl>();
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Array) {
            throw new AlpacaApiException("Alpaca positions response was not a JSON array.");
        }

        // Unusable entries are skipped rather than failing the whole call: non-objects, blank
        // symbols, non-crypto symbols, zero quantities and entries without unrealized_pl.
        foreach (var item in root.EnumerateArray()) {
            if (item.ValueKind != JsonValueKind.Object) {
                continue;
            }

            var rawSymbol = GetOptionalString(item, "symbol");
            if (string.IsNullOrWhiteSpace(rawSymbol)) {
                continue;
            }
            var symbol = NormalizeSymbol(
                rawSymbol,
                GetOptionalString(item, "asset_symbol"));
            if (!this.IsCryptoSymbol(symbol)) {
                continue;
            }
            if (IsZero(GetRequiredDecimal2(item, Resources.Messages.N()))) {
                continue;
            }
            var unrealized = ReadOptionalDecimal(item, "unrealized_pl");
            if (!unrealized.HasValue) {
                continue;
            }

            // The symbol is trimmed and uppercased before the id lookup; if two entries resolve to
            // the same id, the later one overwrites the earlier one.
            var instrumentId = this.ResolveSymbolId(symbol.Trim().ToUpperInvariant());
            var marketValue = ReadOptionalDecimal(item, "market_value");
            result[instrumentId] = new LiveBrokerPositionUnrealizedPnl(
                instrumentId,
                unrealized.Value,
                null,
                marketValue,
                timestampUtc);
        }

        return result;
    }
}
