/*
 * Resolves the contract for a request in up to three stages: a lookup in the local cache, a search
 * by the full base symbol, and a fallback search by the first three characters of that symbol,
 * followed by a details request that confirms the one candidate. Each successful path ends by
 * passing the resolved contract to RegisterContractCacheKeys and returning its result. Ambiguous
 * or inconsistent lookups throw InteractiveBrokersApiException instead of picking one.
 */
using System.Net.Http;
using System.Text.Json;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient
{
    private async Task<PositionSnapshot> GetPositionAsync(
        ContractRequest request,
        CancellationToken cancellationToken)
    {
        // Cached instruments are tested with the same predicate later applied to search results,
        // so a cache hit needs no HTTP request.
        var cached = instrumentsByConid.Values
            .Where(contract => MatchesContractQuery(contract, request))
            .ToArray();

        // More than one cached match counts as ambiguous and throws, instead of falling through to
        // the search.
        if (cached.Length > 1)
            throw new InteractiveBrokersApiException(Resources.Messages.oC(), null, null);

        if (cached.Length == 1)
            return RegisterContractCacheKeys(request, cached[0]);

        using (var searchJson = await SendDocumentRequestAsync(
            HttpMethod.Get,
            Resources.Messages.Oz() + Uri.EscapeDataString(request.BaseSymbol),
            null,
            cancellationToken))
        {
            var contracts = ParsePositions(searchJson.RootElement, request);
            var matches = contracts
                .Where(contract => MatchesContractQuery(contract, request))
                .DistinctBy(contract => contract.Conid)
                .ToArray();

            // Zero or several distinct conids here do not throw; control falls through to the
            // three-character fallback. A single match is fetched again by conid rather than using
            // the parsed search entry.
            if (matches.Length == 1)
            {
                var contract = await GetContractAsync(matches[0].Conid, cancellationToken);
                return RegisterContractCacheKeys(request, contract);
            }
        }

        // Substring(0, 3) throws ArgumentOutOfRangeException when BaseSymbol has fewer than three
        // characters; for example, "ABCDEF" yields "ABC".
        var baseCode = request.BaseSymbol.Substring(0, 3);

        using var currencyJson = await SendDocumentRequestAsync(
            HttpMethod.Get,
            Resources.Messages.Oz() + Uri.EscapeDataString(baseCode),
            null,
            cancellationToken);

        var conids = new List<long>();
        foreach (var element in EnumerateArrayElements(currencyJson.RootElement))
        {
            // Entries whose DU field does not equal the three-character code, ignoring case, are
            // skipped.
            if (!string.Equals(ReadOptionalString(element, new[] { Resources.Messages.DU() }), baseCode, StringComparison.OrdinalIgnoreCase))
                continue;

            var sections = GetArrayElements(element, new[] { Resources.Messages.Dt() }).ToArray();
            var secType = ExtractSymbol(element);
            var isCandidate = string.Equals(secType, Resources.Messages.EI(), StringComparison.OrdinalIgnoreCase)
                || (string.IsNullOrEmpty(secType) && sections.Any(HasEiRecordType));

            if (!isCandidate || !sections.Any(MatchesFieldValue))
                continue;

            var conid = GetNullableLongProperty(element, new[] { Resources.Messages.DG(), Resources.Messages.Oq() });
            // A qualifying entry without a positive conid aborts the whole lookup rather than
            // being skipped.
            if (!conid.HasValue || conid.Value <= 0)
                throw new InteractiveBrokersApiException(Resources.Messages.oD(), null, null);

            conids.Add(conid.Value);
        }

        // Exactly one candidate must remain; none or several throws.
        if (conids.Count != 1)
            throw new InteractiveBrokersApiException(Resources.Messages.od(), null, null);

        using var detailsJson = await SendDocumentRequestAsync(
            HttpMethod.Get,
            $"{Resources.Messages.oE()}{conids[0]}{Resources.Messages.oe()}",
            null,
            cancellationToken);

        var confirmedConids = new List<long>();
        foreach (var element in EnumerateArrayElements(detailsJson.RootElement))
        {
            // Detail entries are kept only when the symbol, quote currency and base code all
            // match; any other entry is ignored.
            if (ExtractSymbol(element) != Resources.Messages.f())
                continue;

            if (!string.Equals(ReadOptionalString(element, new[] { Resources.Messages.DD() }), request.QuoteCurrency, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!string.Equals(ReadOptionalString(element, new[] { Resources.Messages.DU() }), baseCode, StringComparison.OrdinalIgnoreCase))
                continue;

            var symbolFields = new[] { Resources.Messages.oF(), Resources.Messages.of(), Resources.Messages.mB() };
            // Every non-empty symbol field must normalize back to the full BaseSymbol. One
            // mismatch throws, even if the other fields agree.
            foreach (var field in symbolFields)
            {
                var value = ReadOptionalString(element, new[] { field });
                if (!string.IsNullOrEmpty(value) && NormalizeInstrumentSymbol(value, request.QuoteCurrency) != request.BaseSymbol)
                    throw new InteractiveBrokersApiException(Resources.Messages.oG(), null, null);
            }

            var conid = GetNullableLongProperty(element, new[] { Resources.Messages.DG(), Resources.Messages.Oq() });
            if (!conid.HasValue || conid.Value <= 0)
                throw new InteractiveBrokersApiException(Resources.Messages.og(), null, null);

            confirmedConids.Add(conid.Value);
        }

        // The details must confirm exactly the conid found by the fallback search, so a different
        // conid is never substituted.
        if (confirmedConids.Count != 1 || confirmedConids[0] != conids[0])
            throw new InteractiveBrokersApiException(Resources.Messages.oH(), null, null);

        var resolved = await GetContractAsync(confirmedConids[0], cancellationToken);
        return RegisterContractCacheKeys(request, resolved);
    }
}
