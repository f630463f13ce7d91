/*
 * Searches broker contracts for a user query and loads account data for the equity history.
 * SearchContractsAsync turns the optional asset-type filter into a list of security types and
 * connects market data. When the search is for crypto, it resolves one contract through
 * GetPositionAsync. Otherwise it runs an HTTP search on the base symbol, parses the hits with
 * ParsePositions and keeps one result per unambiguous symbol, sorted by symbol.
 * LoadEquityHistoryAsync fetches account data, feeds it to ApplyPositionArray and logs failures
 * instead of throwing, except for cancellation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Models;
using OpenAPI.Net;
using Microsoft.Extensions.Logging;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient :
    WELVORO.Core.LiveBroker.ILiveBrokerAccountPositions,
    WELVORO.Core.LiveBroker.ILiveBrokerAccountValuesSource,
    WELVORO.Core.LiveBroker.ILiveBrokerEquityHistorySource,
    IInteractiveBrokersClient,
    IDisposable,
    IInteractiveBrokersProtectedOrders,
    WELVORO.Core.LiveBroker.ILiveBrokerPositionProtectionCapabilities,
    WELVORO.Core.LiveBroker.ILiveBrokerPositionUnrealizedPnlSource,
    WELVORO.Core.LiveBroker.ILiveBrokerProtectionOrderSource,
    WELVORO.Core.LiveBroker.ILiveBrokerNativeProtectionExecutionSource,
    WELVORO.Core.LiveBroker.ILiveBrokerExecutionFeeSource,
    WELVORO.Core.LiveBroker.ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    WELVORO.Core.LiveBroker.ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    WELVORO.Core.LiveBroker.ILiveBrokerOwnedExitOrderProbe,
    WELVORO.Core.LiveBroker.ILiveBrokerProtectionResizePolicy,
    WELVORO.Core.LiveBroker.ILiveBrokerCapabilityGate
{
    public async Task<IReadOnlyList<InteractiveBrokersSymbolSearchResult>> SearchContractsAsync(string query, string? assetType = null, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (string.IsNullOrWhiteSpace(query))
            return Array.Empty<InteractiveBrokersSymbolSearchResult>();
        // A blank query returns empty before this check, so CryptoOnly setups only throw for
        // non-blank queries.
        if (configuration.CryptoOnly)
            throw new InvalidOperationException(Resources.Messages.oO());

        ContractRequest request = ParseInstrument(query.Trim());
        string? filter = assetType?.Trim().ToLowerInvariant();

        string[] secTypes;
        // Known filters pick one security type each. A null filter or the Messages.cl filter picks
        // every type, or only the Messages.f type when the parsed query is crypto. Any other
        // filter gives no types and an empty result.
        if (filter == Resources.Messages.T())
            secTypes = new[] { Resources.Messages.aX() };
        else if (filter == Resources.Messages.S())
            secTypes = new[] { Resources.Messages.EI() };
        else if (filter == Resources.Messages.s())
            secTypes = new[] { Resources.Messages.f() };
        else if (filter == null || filter == Resources.Messages.cl())
            secTypes = request.AssetClass == AssetClass.Crypto
                ? new[] { Resources.Messages.f() }
                : new[] { Resources.Messages.aX(), Resources.Messages.f(), Resources.Messages.EI() };
        else
            secTypes = Array.Empty<string>();

        if (secTypes.Length == 0)
            return Array.Empty<InteractiveBrokersSymbolSearchResult>();

        await ConnectMarketDataAsync(cancellationToken).ConfigureAwait(false);

        // Crypto short-circuit: the Messages.s filter, or a query that already parsed as crypto,
        // skips the search endpoint and asks for a single contract.
        if (secTypes.Contains(Resources.Messages.f(), StringComparer.OrdinalIgnoreCase)
            && (filter == Resources.Messages.s() || request.AssetClass == AssetClass.Crypto))
        {
            // A non-crypto query under the Messages.s filter is re-parsed with the Messages.O
            // suffix added to its base symbol. If that yields no quote currency there is nothing
            // to resolve, so the result is empty.
            ContractRequest cryptoRequest = request.AssetClass == AssetClass.Crypto
                ? request
                : ParseInstrument(string.Concat(request.BaseSymbol, Resources.Messages.O()));
            if (cryptoRequest.QuoteCurrency == null)
                return Array.Empty<InteractiveBrokersSymbolSearchResult>();

            PositionSnapshot cryptoContract = await GetPositionAsync(cryptoRequest, cancellationToken).ConfigureAwait(false);
            return new InteractiveBrokersSymbolSearchResult[] { 
                new InteractiveBrokersSymbolSearchResult(
                    string.Concat(cryptoRequest.BaseSymbol, Resources.Messages.O()),
                    Resources.Messages.s(),
                    cryptoContract.Conid) };
        }

        // resultsBySymbol holds the accepted hits. seenSymbols blocks symbols found to be
        // ambiguous, so later hits cannot add them back.
        var resultsBySymbol = new Dictionary<string, InteractiveBrokersSymbolSearchResult>(StringComparer.OrdinalIgnoreCase);
        var seenSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string path = string.Concat(Resources.Messages.Oz(), Uri.EscapeDataString(request.BaseSymbol));

        using JsonDocument document = await SendDocumentRequestAsync(HttpMethod.Get, path, null, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<PositionSnapshot> contracts = ParsePositions(document.RootElement, request);
        foreach (PositionSnapshot contract in contracts)
        {
            if (!secTypes.Contains(contract.SecType, StringComparer.OrdinalIgnoreCase))
                continue;

            // Drops a crypto hit of another security type when the same conid also appears with
            // the Messages.f type, so one contract is not listed twice.
            if (contract.AssetClass == AssetClass.Crypto
                && contract.SecType != Resources.Messages.f()
                && contracts.Any(other => other.SecType == Resources.Messages.f() && other.Conid == contract.Conid))
                continue;

            string symbol = contract.DisplayTicker;
            // Adds the Messages.O suffix to crypto tickers of the Messages.f type, matching the
            // symbol form built on the short-circuit path.
            if (contract.AssetClass == AssetClass.Crypto
                && contract.SecType == Resources.Messages.f()
                && !symbol.EndsWith(Resources.Messages.O(), StringComparison.OrdinalIgnoreCase))
                symbol += Resources.Messages.O();

            if (seenSymbols.Contains(symbol))
                continue;

            // Same symbol and same conid: the duplicate is skipped. Different conid: the symbol is
            // removed and blocked. Example: X with conid 1, then X with conid 2, removes both. A
            // third X with conid 1 is then skipped at the seenSymbols check.
            if (resultsBySymbol.TryGetValue(symbol, out InteractiveBrokersSymbolSearchResult? existing))
            {
                if (existing.Conid != contract.Conid)
                {
                    resultsBySymbol.Remove(symbol);
                    seenSymbols.Add(symbol);
                }
                continue;
            }

            resultsBySymbol.TryAdd(symbol, new InteractiveBrokersSymbolSearchResult(symbol, contract.AssetClass.ToString().ToLowerInvariant(), contract.Conid));
        }

        return resultsBySymbol.Values
            .OrderBy(result => result.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Cancellation propagates to the caller. Any other failure is logged with the account code and
    /// swallowed, so a failed load leaves earlier state as it was. allowRetry is passed through to
    /// the request helper.
    /// </summary>
    private async Task LoadEquityHistoryAsync(CancellationToken cancellationToken, bool allowRetry)
    {
        try
        {
            string path = string.Concat(Resources.Messages.NZ(), Uri.EscapeDataString(configuration.AccountCode), Resources.Messages.Nz());
            using JsonDocument document = await SendOptionsRequestAsync(HttpMethod.Get, path, null, cancellationToken, allowRetry, false, null);
            ApplyPositionArray(document.RootElement);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger?.LogWarning(exception, Resources.Messages.oo(), configuration.AccountCode);
        }
    }
}
