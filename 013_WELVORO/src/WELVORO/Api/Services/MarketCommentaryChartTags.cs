/*
 * Turns a chart subject string into commentary tag keys and resolves an equity's sector tag.
 * BuildCommentaryKeys normalizes the first listed symbol, then tries FX pair, index code and
 * equity ticker in that order, returning on the first match; only the equity branch sets the
 * ticker out value. ResolveSectorTagIdAsync classifies a ticker through the sector classifier and
 * keeps the result only if the catalog knows it.
 */
namespace WELVORO.Api.Services;

using WELVORO.Api.Models;
using WELVORO.Core.Risk;
using WELVORO.Platform.Contracts.MarketCommentary;

/// <summary>Server tag id builder for market commentary charts (FX / index / equity rules).</summary>
public sealed partial class MarketCommentaryChartTags
{
    private readonly FactorRiskSectorClassificationService _sectorClassifier;

    /// <summary>The server subject tag set for a chart symbol list (first symbol only).</summary>
    internal static HashSet<string> BuildCommentaryKeys(string? subject, out string? equityTicker)
    {
        equityTicker = null;
        var tags = new HashSet<string>(StringComparer.Ordinal);
        // Normalization turns "#brk-b" into "BRKB".
        var symbol = (subject ?? string.Empty).Trim().ToUpperInvariant().TrimStart('#').Replace("-", string.Empty);
        if (symbol.Length == 0)
            return tags;

        // Only the first symbol of a list is kept; a one-character dot suffix is joined with the
        // catalog separator ("BRK.B"), while a longer suffix such as "VOD.LN" is dropped, leaving
        // "VOD".
        var parts = SymbolListSeparatorRegex().Split(symbol)[0].Split('.');
        symbol = parts.Length >= 2 && parts[1].Length == 1
            ? parts[0] + MarketCommentaryTagCatalog.CompoundSymbolKeySeparator + parts[1]
            : parts[0];

        // Lengths 6 to 8 let a short suffix follow the six-letter pair; "EURUSD" yields tags for
        // EURUSD, EUR and USD plus the FX module.
        if (symbol.Length >= 6 && symbol.Length <= 8 && MarketCommentaryTagCatalog.IsFxPair(symbol[..6]))
        {
            var pair = symbol[..6];
            tags.Add(Key(FxTag.Kind, pair));
            tags.Add(Key(FxTag.Kind, pair[..3]));
            tags.Add(Key(FxTag.Kind, pair[3..]));
            tags.Add(Key(ModuleTag.Kind, FxTag.ModuleId));
            return tags;
        }

        if (TryResolveIndexCode(symbol, out var indexCode))
        {
            tags.Add(Key(IndexTag.Kind, indexCode));
            tags.Add(Key(ModuleTag.Kind, MarketCommentaryTagCatalog.Indices[indexCode]));
            return tags;
        }

        // A symbol matching no shape yields an empty set and a null ticker.
        if (!MarketCommentaryTagCatalog.IsEquityTickerShape(symbol))
            return tags;

        equityTicker = symbol;
        tags.Add(Key(EquityTag.Kind, symbol));
        tags.Add(Key(ModuleTag.Kind, EquityTag.ModuleId));
        return tags;
    }

    /// <summary>Sector id via FactorRiskSectorClassificationService, translated to the MarketCommentary
    /// sector tag id. Null when unavailable.</summary>
    public async Task<string?> ResolveSectorTagIdAsync(
        string? dataFeedId,
        string symbol,
        CancellationToken ct)
    {
        try
        {
            var proxy = new FactorRiskProxyDefinition
            {
                Id = symbol,
                Symbol = symbol,
                DataFeedId = string.IsNullOrWhiteSpace(dataFeedId) ? FactorRiskExposureRowFields.Kind : dataFeedId!,
                AssetClass = AssetClass.Equity,
                QuoteCurrency = "USD"
            };
            var reference = DateOnly.FromDateTime(DateTime.UtcNow);
            var classifications = await _sectorClassifier
                .ClassifyAsync(new[] { proxy }, reference, ct).ConfigureAwait(false);
            // Returns null when the symbol is missing from the result or its status is not
            // classified.
            if (!classifications.TryGetValue(symbol, out var classification)
                || !string.Equals(classification.Status, FactorRiskSectorClassificationService.StatusClassified,
                    StringComparison.OrdinalIgnoreCase))
                return null;
            // A sector id "consumer_staples" becomes the prefix plus "consumer-staples".
            var sectorId = SectorTag.Prefix + classification.SectorId.Replace('_', '-');
            return MarketCommentaryTagCatalog.SectorSet.Contains(sectorId) ? sectorId : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation still propagates; any other failure yields null.
            return null;
        }
    }
}
