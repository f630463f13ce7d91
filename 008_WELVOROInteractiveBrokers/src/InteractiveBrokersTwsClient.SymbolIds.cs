/*
 * Resolves a symbol name to a broker contract id and caches the result. The name is parsed and the
 * market-data connection is opened first. A cached name is answered from symbolIdsByName after its
 * contract details pass a fresh expiry check. Otherwise candidates are gathered either from
 * QueryOrdersAsync or from a contract search over one or more venues, then filtered and
 * deduplicated by Id. Exactly one survivor must remain; it is validated and stored in both
 * contractsById and symbolIdsByName.
 */
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

/// <summary>
///     TWS / Gateway API adapter behind the same live-broker interface as cTrader.
/// </summary>
public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions,
    IInteractiveBrokersClient,
    IDisposable,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerPositionUnrealizedPnlSource,
    IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate,
    ILiveBrokerTradePrintStream
{
    /// <summary>
    /// Returns null for blank input; otherwise returns an id or throws
    /// InteractiveBrokersApiException when no contract, or more than one, matches.
    /// </summary>
    public async Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken CancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(symbolName))
        {
            return null;
        }

        var parsedContract = ParseContract(symbolName);
        await ConnectMarketDataAsync(CancellationToken).ConfigureAwait(false);
        // A cache hit still requests contract details so that an expired contract raises instead
        // of being returned; the stale cache entry is left in place.
        if (symbolIdsByName.TryGetValue(symbolName, out var contractId))
        {
            InteractiveBrokersTwsClient.EnsureNotExpired(
                await RequestContractDetailsAsync(contractId, CancellationToken).ConfigureAwait(false));
            return contractId;
        }

        parsedContract.Deconstruct(out var currency, out var exchange, out var localSymbol, out _);
        var Contracts = new List<ContractDetails>();
        // For this exchange value, candidates come from QueryOrdersAsync rows with no venue search
        // or field filtering.
        if (exchange == Resources.Messages.eL())
        {
            var rows = await QueryOrdersAsync(parsedContract, CancellationToken).ConfigureAwait(false);
            foreach (var row in rows)
            {
                Contracts.Add(await ResolveContractDetailsAsync(row, CancellationToken).ConfigureAwait(false));
            }
        }
        else
        {
            // When exchange equals Dp(), every venue in InteractiveBrokersCryptoRules.Exchanges is
            // tried in order; any other exchange gets a single venue, Qa() when exchange equals
            // EI() and HI() otherwise.
            IReadOnlyList<string> exchanges = exchange == Resources.Messages.Dp()
                ? InteractiveBrokersCryptoRules.Exchanges
                : new[]
                    { exchange == Resources.Messages.EI() ? Resources.Messages.Qa() : Resources.Messages.HI() };

            foreach (var venue in exchanges)
            {
                // For the Dp() exchange, an API error whose message starts with ps() is swallowed
                // so the next venue is tried; any other error propagates out of the method.
                try
                {
                    var raw = await ProcessTwsObjectAsync(TwsObject.Of(
                            (Resources.Messages.Hf(), currency), (Resources.Messages.HF(), exchange),
                            (Resources.Messages.HG(), localSymbol), (Resources.Messages.HH(), venue)),
                        CancellationToken).ConfigureAwait(false);
                    foreach (var row in raw)
                    {
                        var contract = global::Trading.ValueReader.ReadMember(row, Resources.Messages.iS());
                        // A row is kept only if its currency matches ignoring case and its
                        // exchange matches exactly; its local symbol is compared only when one was
                        // parsed, so an empty localSymbol accepts any.
                        if (!string.Equals(global::Trading.ValueReader.ReadText(contract, Resources.Messages.Hf()),
                                currency, StringComparison.OrdinalIgnoreCase)
                            || global::Trading.ValueReader.ReadText(contract, Resources.Messages.HF()) != exchange
                            || (localSymbol.Length > 0
                                && global::Trading.ValueReader.ReadText(contract, Resources.Messages.HG()) !=
                                localSymbol))
                        {
                            continue;
                        }

                        Contracts.Add(await ResolveContractDetailsAsync(row, CancellationToken)
                            .ConfigureAwait(false));
                    }

                    // In the multi-venue case the search stops at the first venue that yields a
                    // match, so later venues are not queried.
                    if (exchange == Resources.Messages.Dp() && Contracts.Count > 0)
                    {
                        break;
                    }
                }
                catch (InteractiveBrokersApiException ex)
                    when (exchange == Resources.Messages.Dp() &&
                          ex.Message.StartsWith(Resources.Messages.ps(), StringComparison.Ordinal))
                {
                }
            }
        }

        // The same contract can arrive in several rows, so candidates are reduced by Id. For
        // example, ids 5, 5, 7 leave two entries, and the error lists 5 and 7.
        var unique = Contracts.DistinctBy(static item => item.Id).ToArray();
        if (unique.Length == 0)
        {
            throw new InteractiveBrokersApiException(
                Resources.Messages.QB() + symbolName + Resources.Messages.cm());
        }

        if (unique.Length != 1)
        {
            throw new InteractiveBrokersApiException(Resources.Messages.Qb() + symbolName +
                                                     Resources.Messages.QC() +
                                                     string.Join(Resources.Messages.EQ(),
                                                         unique.Select(static item => item.Id)) +
                                                     Resources.Messages.Qc());
        }

        // Validation and the expiry check run before caching, so a rejected contract is never
        // stored.
        var only = unique[0];
        ValidateSecurityType(only);
        InteractiveBrokersTwsClient.EnsureNotExpired(only);
        contractsById[only.Id] = only;
        symbolIdsByName[symbolName] = only.Id;
        return only.Id;
    }
}
