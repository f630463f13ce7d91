/*
 * Loads Alpaca's active-asset list, keeps only crypto entries with a non-zero minimum order size,
 * and turns each into an Orders.Position record. Any malformed field or unexpected asset class
 * aborts the whole load with AlpacaApiException. It also builds a price-increment contract for a
 * broker symbol id. Equities get a fixed two-rule table, while crypto uses the increment from the
 * fetched asset info. Both paths read the shared UseCrypto flag, and the public method checks
 * isDisposed first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient :
    ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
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
    /// Fails on the first bad item, so callers never receive a partial list; skipped entries are
    /// not errors.
    /// </summary>
    private async Task<IReadOnlyList<Orders.Position>> GetTradableAssetsAsync(
        CancellationToken ct)
    {
        using JsonDocument document = await GetJsonAsync(
            Resources.Messages.KI(),
            null,
            ct).ConfigureAwait(false);

        // Anything other than a JSON array, including an object or null root, is treated as a
        // broken response.
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            throw new AlpacaApiException(
                "Alpaca active-asset response must be an array.");

        var records = new List<Orders.Position>();
        foreach (JsonElement item in document.RootElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                throw new AlpacaApiException(
                    "Alpaca active-asset item must be an object.");
            }

            string symbol = GetRequiredString(item, "symbol", Resources.Messages.kR());
            // Normalization runs before the crypto check, so IsCryptoSymbol sees the adjusted form
            // rather than the raw field.
            symbol = NormalizeSymbol(
                symbol,
                GetOptionalString(item, Resources.Messages.e()));
            if (!IsCryptoSymbol(symbol))
                continue;

            decimal minimumOrderSize = GetRequiredDecimal2(item, Resources.Messages.N());
            // A zero minimum order size drops the entry silently instead of throwing.
            if (IsZero(minimumOrderSize))
                continue;

            string assetClass = GetRequiredString(
                item,
                Resources.Messages.k(),
                Resources.Messages.kR());
            // Lower-casing makes the class match case-insensitive; any value outside the two
            // accepted ones throws.
            string normalizedClass = assetClass.ToLowerInvariant();
            bool isPrimaryClass;
            if (normalizedClass == Resources.Messages.kt())
            {
                isPrimaryClass = true;
            }
            else if (normalizedClass == Resources.Messages.kU())
            {
                isPrimaryClass = false;
            }
            else
            {
                throw new AlpacaApiException(
                    $"Alpaca active-asset `{symbol}{Resources.Messages.ku()}{assetClass}{Resources.Messages.I()}");
            }

            // With UseCrypto set, an entry in the primary class is rejected rather than skipped.
            if (UseCrypto && isPrimaryClass)
            {
                throw new AlpacaApiException(
                    $"{Resources.Messages.kY()}{symbol}{Resources.Messages.ky()}");
            }

            decimal increment = GetDecimal(item, "price_increment");
            // Zero or negative increments throw, so every stored record has a positive increment.
            if (increment <= 0.0m)
            {
                throw new AlpacaApiException(
                    $"Alpaca active-asset `{symbol}` price increment must be above zero.");
            }

            decimal? minimumTradingUnit = GetAbsoluteDecimalOrNull(
                item,
                "min_trading_unit");
            // The optional minimum trading unit, taken as an absolute value, may equal but not
            // exceed the minimum order size.
            if (minimumTradingUnit.HasValue
                && minimumTradingUnit.Value > minimumOrderSize)
            {
                throw new AlpacaApiException(
                    $"Alpaca active-asset `{symbol}{Resources.Messages.kw()}");
            }

            // The key is trimmed and upper-cased, so " abc " is stored as "ABC".
            records.Add(new Orders.Position(
                symbol.Trim().ToUpperInvariant(),
                minimumOrderSize,
                increment,
                isPrimaryClass,
                minimumTradingUnit));
        }

        return records;
    }

    /// <summary>
    /// Returns a validated price contract; only the crypto path performs network I/O.
    /// </summary>
    public async Task<LiveBrokerPriceContract> GetMinimumPriceIncrementAsync(
        long liveBrokerSymbolId,
        CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(
            isDisposed,
            this);

        // The symbol is resolved even on the equity path, where symbolEntry goes unused.
        SymbolEntry symbolEntry = GetPositionSymbol(liveBrokerSymbolId);
        ct.ThrowIfCancellationRequested();
        if (!UseCrypto)
        {
            // Fixed equity table with rules keyed at prices 0.0 and 1.0, using increments 0.0001
            // and 0.01.
            var equityContract = new LiveBrokerPriceContract
            {
                IncrementRules =
                [
                    new PriceIncrementRule(0.0m, 0.0001m),
                    new PriceIncrementRule(1.0m, 0.01m)
                ]
            };
            return equityContract.EnsureValid(
                $"{Resources.Messages.kz()}{liveBrokerSymbolId}");
        }

        AssetInfo asset = await FetchAssetAsync(
            symbolEntry,
            ct).ConfigureAwait(false);

        // A non-positive fetched increment falls back to 0.000000001, keeping the single rule's
        // increment above zero.
        decimal increment = asset.PriceIncrement > 0.0m
            ? asset.PriceIncrement
            : 0.000000001m;

        var contract = new LiveBrokerPriceContract
        {
            IncrementRules =
            [
                new PriceIncrementRule(0.0m, increment)
            ]
        };
        return contract.EnsureValid(
            $"Alpaca asset price-increment evidence for LiveBrokerSymbolId {liveBrokerSymbolId}");
    }
}
