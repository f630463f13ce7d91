/*
 * Resolves a requested contract spec to one broker contract snapshot. Forex requests with a quote
 * currency go straight to GetPositionAsync. Other requests search each alias symbol over HTTP
 * until a match appears, then pick one candidate and enrich it unless it is already cached. The
 * chosen contract is stored in the shared conid and cache-key dictionaries.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using OpenAPI.Net;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient :
  ILiveBrokerAccountPositions,
  ILiveBrokerAccountValuesSource,
  ILiveBrokerEquityHistorySource,
  IInteractiveBrokersClient,
  IDisposable,
  IInteractiveBrokersProtectedOrders,
  ILiveBrokerPositionProtectionCapabilities,
  ILiveBrokerPositionUnrealizedPnlSource,
  ILiveBrokerProtectionOrderSource,
  ILiveBrokerNativeProtectionExecutionSource,
  ILiveBrokerExecutionFeeSource,
  ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
  ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
  ILiveBrokerOwnedExitOrderProbe,
  ILiveBrokerProtectionResizePolicy,
  ILiveBrokerCapabilityGate
{
  private async Task<PositionSnapshot> SendRequestAsync(ContractRequest request, CancellationToken cancellationToken)
  {
    var session = new AccountSession();
    session.Spec = request;
    if (session.Spec.AssetClass == AssetClass.Forex && session.Spec.QuoteCurrency != null)
    {
      return await GetPositionAsync(session.Spec, cancellationToken);
    }

    var contracts = new List<PositionSnapshot>();
    // Case-insensitive distinct, so aliases "aapl" and "AAPL" trigger one search, not two.
    var searchTerms = session.Spec.SearchTerms
      .Select(alias => alias.Symbol)
      .Distinct(StringComparer.OrdinalIgnoreCase);
    session.Ticker = NormalizeSymbolKey(session.Spec.BaseSymbol);

    foreach (var term in searchTerms)
    {
      // Escaping keeps characters in a symbol from altering the request path.
      var path = Resources.Messages.Oz() + Uri.EscapeDataString(term);
      using var document = await SendDocumentRequestAsync(HttpMethod.Get, path, null, cancellationToken);
      IEnumerable<PositionSnapshot> parsed = session.Spec.AssetClass == AssetClass.Crypto
        ? ParseContracts(document.RootElement)
        : ParsePositions(document.RootElement, session.Spec);
      // Results accumulate across terms, so the match check below also sees contracts found by
      // earlier aliases.
      contracts.AddRange(parsed);

      // Crypto stops at the first non-empty result; other classes keep searching until some
      // contract satisfies MatchesSymbol.
      var found = session.Spec.AssetClass == AssetClass.Crypto
        ? contracts.Count > 0
        : contracts.Any(session.MatchesSymbol);
      if (found)
      {
        break;
      }
    }

    // Reached only when every alias returned nothing.
    if (contracts.Count == 0)
    {
      throw new InteractiveBrokersApiException(
        Resources.Messages.oA() + session.Spec.RawSymbol + Resources.Messages.cm(),
        null,
        null);
    }

    var candidate = session.Spec.AssetClass == AssetClass.Crypto
      ? FindContract(contracts, session.Spec)
      : SelectContract(contracts, session.Spec);
    // A cached conid skips the enrichment request.
    var contract = instrumentsByConid.TryGetValue(candidate.Conid, out var cached)
      ? cached
      : await EnrichContractAsync(candidate, cancellationToken);

    EnsureSupported(contract);

    // Crypto skips this check; other classes must match both the requested SecType (ignoring case)
    // and the asset class.
    if (session.Spec.AssetClass != AssetClass.Crypto
        && (!string.Equals(contract.SecType, session.Spec.SecType, StringComparison.OrdinalIgnoreCase)
            || contract.AssetClass != session.Spec.AssetClass))
    {
      throw new InteractiveBrokersApiException(
        $"{Resources.Messages.En()}{session.Spec.RawSymbol}{Resources.Messages.ob()}{session.Spec.SecType}{Resources.Messages.oa()}{contract.Conid}{Resources.Messages.oB()}{contract.SecType}{Resources.Messages.aE()}",
        null,
        null);
    }

    // If another call stored this conid first, GetOrAdd returns that instance, so every cache key
    // maps to the stored entry.
    contract = instrumentsByConid.GetOrAdd(contract.Conid, contract);
    foreach (var key in session.Spec.CacheKeys)
    {
      conidByCacheKey[key] = contract.Conid;
    }

    return contract;
  }
}
