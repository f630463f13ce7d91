/*
 * Searches for broker contracts matching a symbol query, with an optional lowercased asset-class
 * pattern as a filter. The query is first parsed into a contract, and its type plus the CryptoOnly
 * setting pick one of three paths. The first expands the contract into non-expired candidates,
 * caches them in contractsById and returns them sorted. The second resolves a single symbol id by
 * name. The third sends a session request, flattens up to 25 matches per row, and adds related
 * contracts fetched through ProcessTwsObjectAsync.
 */
using System.Collections;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    public async Task<IReadOnlyList<InteractiveBrokersSymbolSearchResult>> SearchContractsAsync(string Query, string? Pattern = null, CancellationToken Token = default)
    {
        var Parameters = new SearchRequest();
        Parameters.SymbolText = Query;
        // A blank or whitespace query returns an empty list before any connection is made.
        if (string.IsNullOrWhiteSpace(Parameters.SymbolText))
            return [];

        await ConnectMarketDataAsync(Token).ConfigureAwait(false);
        Parameters.Contract = ParseContract(Parameters.SymbolText);
        // A null pattern stays null and means no filter. A pattern that is only whitespace becomes
        // an empty string, which is not null and so acts as a filter that must match.
        string? Text = Pattern?.Trim().ToLowerInvariant();

        // Only in this branch are the QQ and av patterns valid. Any other non-null pattern yields
        // an empty list.
        if (Parameters.Contract.Type == Resources.Messages.eL())
        {
            if (Text is not null && Text != Resources.Messages.QQ() && Text != Resources.Messages.av())
                return [];

            var Candidates = new List<ContractDetails>();
            foreach (object contract in await QueryOrdersAsync(Parameters.Contract, Token).ConfigureAwait(false))
            {
                ContractDetails details = await ResolveContractDetailsAsync(contract, Token).ConfigureAwait(false);
                // Expired contracts, and those whose expiry is uncertain for trading, are dropped
                // before deduplication.
                if (details.IsExpired || details.IsExpiryUncertainForTrading)
                    continue;
                Candidates.Add(details);
            }

            ContractDetails[] unique = Candidates.DistinctBy(DelegateCache.Instance.GetContractLookupId).ToArray();
            // Candidates are deduplicated by lookup id and then grouped by name, ignoring case. If
            // any group passes GetGroupKey, the search throws with the symbol text in the message.
            if (unique.GroupBy(DelegateCache.Instance.GetContractName, StringComparer.OrdinalIgnoreCase).Any(DelegateCache.Instance.GetGroupKey))
                throw new InteractiveBrokersApiException(Resources.Messages.Qq() + Parameters.SymbolText + Resources.Messages.QR(), null, null);

            // The cache is written only after the check above passes, so a throw leaves
            // contractsById unchanged. An entry with an existing Id overwrites the earlier one.
            foreach (ContractDetails details in unique)
                contractsById[details.Id] = details;

            return unique
                .OrderBy(DelegateCache.Instance.GetExpiryDate)
                .ThenBy(DelegateCache.Instance.GetContractDisplayName, StringComparer.OrdinalIgnoreCase)
                .Select(DelegateCache.Instance.CreateSearchResult)
                .ToArray();
        }

        // The QQ and av patterns belong only to the branch above, so any other contract type gets
        // an ArgumentException for them.
        if (Text == Resources.Messages.av() || Text == Resources.Messages.QQ())
            throw new ArgumentException(Resources.Messages.Qr(), Resources.Messages.QS());

        // This branch handles type f with a non-empty currency. The pattern must be null or s, and
        // a missing symbol id yields an empty list.
        if (Parameters.Contract.Type == Resources.Messages.f() && Parameters.Contract.Currency.Length > 0)
        {
            if (Text is not null && Text != Resources.Messages.s())
                return [];

            long? OptionalId = await GetSymbolIdAsync(Parameters.SymbolText, Token).ConfigureAwait(false);
            if (!OptionalId.HasValue)
                return [];

            string name = await GetSymbolNameAsync(OptionalId.Value, Token).ConfigureAwait(false);
            return new InteractiveBrokersSymbolSearchResult[] { new InteractiveBrokersSymbolSearchResult(name, Resources.Messages.s(), OptionalId.Value) };
        }

        // For any type that reaches this point, CryptoOnly forces this branch. The accepted
        // pattern and the returned class are both aV when CryptoOnly is set, and S otherwise.
        if (Parameters.Contract.Type == Resources.Messages.EI() || configuration.CryptoOnly)
        {
            if (Text is not null && Text != (configuration.CryptoOnly ? Resources.Messages.aV() : Resources.Messages.S()))
                return [];

            long? OptionalId = await GetSymbolIdAsync(Parameters.SymbolText, Token).ConfigureAwait(false);
            if (!OptionalId.HasValue)
                return [];

            string name = await GetSymbolNameAsync(OptionalId.Value, Token).ConfigureAwait(false);
            return new InteractiveBrokersSymbolSearchResult[] { new InteractiveBrokersSymbolSearchResult(name, configuration.CryptoOnly ? Resources.Messages.aV() : Resources.Messages.S(), OptionalId.Value) };
        }

        // Only the branch above produces the S class, so asking for S here returns nothing.
        if (Text == Resources.Messages.S())
            return [];

        // A type-f query without a currency overrides the caller's pattern with s. Later filtering
        // then behaves as if s had been requested.
        if (Parameters.Contract.Type == Resources.Messages.f())
            Text = Resources.Messages.s();

        // Each returned row carries its matches as an enumerable in element 1.
        IReadOnlyList<object[]> Rows = await session.RequestAsync(Resources.Messages.KK(), new Func<int, object[]>(Parameters.BuildRow), Resources.Messages.Jq(), Resources.Messages.Jq(), Token, null, false, null, 60, null, true).ConfigureAwait(false);

        var Results = new List<InteractiveBrokersSymbolSearchResult>();
        foreach (object[] row in Rows)
        {
            // At most the first 25 matches of each row are examined.
            foreach (object match in ((IEnumerable)row[1]).Cast<object>().Take(25))
            {
                object contract = ValueReader.ReadMember(match, Resources.Messages.iS());
                string securityType = ValueReader.ReadText(contract, Resources.Messages.HF());
                // Matches of any security type outside these five are skipped entirely.
                bool supported = securityType == Resources.Messages.aX()
                    || securityType == Resources.Messages.EI()
                    || securityType == Resources.Messages.f()
                    || securityType == Resources.Messages.Df()
                    || securityType == Resources.Messages.Dp();
                if (!supported)
                    continue;

                string symbol = BuildRawKey(contract);
                AssetClass assetClass = ToAssetClass(securityType);
                // A match is added as itself only when CryptoOnly is off, its type is not Dp, and
                // the pattern is null or equals its asset-class name ignoring case. Dp matches can
                // therefore contribute only related contracts.
                if (!configuration.CryptoOnly && securityType != Resources.Messages.Dp()
                    && (Text is null || assetClass.ToString().Equals(Text, StringComparison.OrdinalIgnoreCase)))
                {
                    Results.Add(new InteractiveBrokersSymbolSearchResult(symbol, assetClass.ToString().ToLowerInvariant(), ValueReader.ToLong(ValueReader.ReadMember(contract, Resources.Messages.hq()))));
                }

                var derivativeTypes = ValueReader.ReadMember(match, Resources.Messages.JQ()) as IEnumerable;
                bool wantsVariants = Text is null || Text == Resources.Messages.s();
                // Related type-f contracts are looked up only when the pattern is null or s. The
                // match must not already be type f and must list a derivative code accepted by
                // MatchesExpectedCode.
                if (!wantsVariants || securityType == Resources.Messages.f())
                    continue;
                if (derivativeTypes is null || !derivativeTypes.Cast<object>().Any(DelegateCache.Instance.MatchesExpectedCode))
                    continue;

                string contractSymbol = ValueReader.ReadText(contract, Resources.Messages.Hf());
                // The lookup reuses the match's symbol and its HG value, requests type f and sets
                // HH to HI.
                IReadOnlyList<object> variants = await ProcessTwsObjectAsync(TwsObject.Of(new (string, object)[]
                {
                    (Resources.Messages.Hf(), contractSymbol),
                    (Resources.Messages.HF(), Resources.Messages.f()),
                    (Resources.Messages.HG(), ValueReader.ReadText(contract, Resources.Messages.HG())),
                    (Resources.Messages.HH(), Resources.Messages.HI()),
                }), Token).ConfigureAwait(false);

                foreach (object variant in variants)
                {
                    object candidate = ValueReader.ReadMember(variant, Resources.Messages.iS());
                    // A returned contract is kept only if it is type f and has the same symbol as
                    // the match. It is added with the s class.
                    if (ValueReader.ReadText(candidate, Resources.Messages.HF()) == Resources.Messages.f()
                        && ValueReader.ReadText(candidate, Resources.Messages.Hf()) == contractSymbol)
                    {
                        Results.Add(new InteractiveBrokersSymbolSearchResult(BuildRawKey(candidate), Resources.Messages.s(), ValueReader.ToLong(ValueReader.ReadMember(candidate, Resources.Messages.hq()))));
                    }
                }
            }
        }

        // Results are grouped by symbol, ignoring case, filtered by GetGroupKey, and one entry is
        // taken per group. They are then ordered by symbol key, ignoring case.
        return Results
            .GroupBy(DelegateCache.Instance.GetResultSymbol, StringComparer.OrdinalIgnoreCase)
            .Where(DelegateCache.Instance.GetGroupKey)
            .Select(DelegateCache.Instance.GetFirstResult)
            .OrderBy(DelegateCache.Instance.GetResultSymbolKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
