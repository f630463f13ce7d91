/*
 * Turns free-form ticker text into either a parsed Symbol or a provider-specific lookup string,
 * choosing the rules by a provider id passed through TradingVenueIds.Normalize. ResolveForDataFeed
 * sends the text to a private Parse helper, which calls the matching public Normalize helper and
 * then fixes the asset class and market. NormalizeLookupSymbol calls the same Normalize helpers
 * but returns only the cleaned string, falling back to the caller's ticker when the provider is
 * not handled. The only shared state is the two read-only futures arrays used by
 * SplitFuturesExchange. The two crypto normalizers throw unless the result is a two-part pair.
 */
using WELVORO.Core.Models;

namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Parses ticker text into <see cref="Symbol"/> using the same venue-specific rules as live adapters.
/// </summary>
public static class TradingVenueSymbolResolver
{
    /// <summary>
    /// Whitelist checked by SplitFuturesExchange with ordinal, case-sensitive matching against an
    /// already uppercased candidate. A trailing segment not found here stays part of the ticker.
    /// </summary>
    private static readonly string[] KnownFuturesExchanges = { WELVORO.Core.Resources.StringTable.xr(), WELVORO.Core.Resources.StringTable.xS(), WELVORO.Core.Resources.StringTable.xs(), WELVORO.Core.Resources.StringTable.xT() };

    /// <summary>
    /// Tried in order, case-insensitively; only the first matching suffix is removed, before any
    /// exchange separator is looked for.
    /// </summary>
    private static readonly string[] FuturesSymbolSuffixes = { WELVORO.Core.Resources.StringTable.xt(), WELVORO.Core.Resources.StringTable.xU() };

    /// <summary>
    /// Resolves <paramref name="symbolText"/> into a <see cref="Symbol"/> for the given data provider.
    /// </summary>
    public static Symbol ResolveForDataFeed(string symbolText, string providerId)
    {
        // Null becomes empty so Trim cannot throw, and blank text is rejected before any provider
        // rules run.
        var raw = (symbolText ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw))
            throw new ArgumentException(WELVORO.Core.Resources.StringTable.xD(), WELVORO.Core.Resources.StringTable.oz());

        // When normalization gives null, no venue rules apply and the generic Symbol.Parse decides
        // everything.
        var id = TradingVenueIds.Normalize(providerId);
        if (id == null)
            return Symbol.Parse(raw);

        if (id == WELVORO.Core.Resources.StringTable.nf())
            return ParseMassiveEquity(raw);

        if (id == WELVORO.Core.Resources.StringTable.Cj())
            return ParseRithmic(raw);

        if (id == WELVORO.Core.Resources.StringTable.CK())
            return ParseCqg(raw);

        if (id == WELVORO.Core.Resources.StringTable.CN())
            return ParseIbkr(raw);

        // Interactive Brokers crypto needs no private helper: pair formatting is delegated and the
        // asset class and market are fixed.
        if (id == WELVORO.Core.Resources.StringTable.wY())
            return new Symbol(InteractiveBrokersCryptoRules.NormalizePair(raw), AssetClass.Crypto, Market.InteractiveBrokersCrypto);

        if (id == WELVORO.Core.Resources.StringTable.Cn())
            return ParseAlpaca(raw);

        if (id == WELVORO.Core.Resources.StringTable.wx())
            return ParseAlpacaCrypto(raw);

        if (id == WELVORO.Core.Resources.StringTable.CO())
            return new Symbol(NormalizeBinanceSymbol(raw, WELVORO.Core.Resources.StringTable.Cl()), AssetClass.Crypto, Market.Binance);

        // Two provider ids share the cTrader rules.
        if (id == WELVORO.Core.Resources.StringTable.CG() || id == WELVORO.Core.Resources.StringTable.oP())
            return ParseCTrader(raw);

        if (id == WELVORO.Core.Resources.StringTable.op())
            return ParseCustom(raw);

        // A recognized id with no branch here also gets the generic parse.
        return Symbol.Parse(raw);
    }

    /// <summary>
    /// Converts a venue-specific symbol back to the ticker used for lookup against a given provider.
    /// Not the same as <see cref="ResolveForDataFeed"/>, which returns a fully parsed <see cref="Symbol"/> for data loading.
    /// </summary>
    public static string NormalizeLookupSymbol(string symbolText, string providerId, string fallbackTicker)
    {
        // Unlike ResolveForDataFeed, nothing is trimmed or rejected here; each helper deals with
        // null or blank text, mostly by returning fallbackTicker.
        var id = TradingVenueIds.Normalize(providerId);
        if (id == WELVORO.Core.Resources.StringTable.CG() || id == WELVORO.Core.Resources.StringTable.oP())
            return NormalizeCTraderSymbol(symbolText, fallbackTicker);
        if (id == WELVORO.Core.Resources.StringTable.Cn())
            return NormalizeAlpacaSymbol(symbolText, fallbackTicker);
        if (id == WELVORO.Core.Resources.StringTable.wx())
            return NormalizeAlpacaCryptoSymbol(symbolText, fallbackTicker);
        if (id == WELVORO.Core.Resources.StringTable.CO())
            return NormalizeBinanceSymbol(symbolText, fallbackTicker);
        if (id == WELVORO.Core.Resources.StringTable.CN())
            return NormalizeInteractiveBrokersSymbol(symbolText, fallbackTicker);
        // Blank symbol text is replaced by the fallback before pair normalization, not after.
        if (id == WELVORO.Core.Resources.StringTable.wY())
            return InteractiveBrokersCryptoRules.NormalizePair(string.IsNullOrWhiteSpace(symbolText) ? fallbackTicker : symbolText);
        if (id == WELVORO.Core.Resources.StringTable.nf())
            return NormalizeMassiveSymbol(symbolText, fallbackTicker);
        if (id == WELVORO.Core.Resources.StringTable.Cj())
            return NormalizeRithmicSymbol(symbolText, fallbackTicker);
        if (id == WELVORO.Core.Resources.StringTable.CK())
            return NormalizeCqgSymbol(symbolText, fallbackTicker);
        // Unhandled or null providers ignore symbolText entirely and return the fallback
        // unchanged.
        return fallbackTicker;
    }

    /// <summary>
    /// Normalizes a cTrader symbol string by stripping a known venue suffix.
    /// </summary>
    public static string NormalizeCTraderSymbol(string symbolText, string fallbackTicker = "")
    {
        // Null input takes the fallback untrimmed; non-null input is trimmed first.
        var symbol = symbolText?.Trim() ?? fallbackTicker;
        // The loop breaks on the first hit, so at most one suffix is removed and array order
        // decides which.
        foreach (var suffix in new[] { WELVORO.Core.Resources.StringTable.xd(), WELVORO.Core.Resources.StringTable.xE(), WELVORO.Core.Resources.StringTable.xe() })
        {
            if (!symbol.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                continue;

            symbol = symbol.Substring(0, symbol.Length - suffix.Length);
            break;
        }

        // If stripping leaves nothing, for example when the input is exactly a suffix, the
        // fallback is returned instead of an empty string.
        return string.IsNullOrWhiteSpace(symbol) ? fallbackTicker : symbol.Trim();
    }

    /// <summary>Normalizes an Alpaca symbol by stripping the venue suffix.</summary>
    public static string NormalizeAlpacaSymbol(string symbolText, string fallbackTicker = "")
    {
        var symbol = symbolText?.Trim() ?? fallbackTicker;
        // Case-insensitive match; only one occurrence at the end is removed.
        if (symbol.EndsWith(WELVORO.Core.Resources.StringTable.xF(), StringComparison.OrdinalIgnoreCase))
        {
            var withSuffix = symbol;
            var j = WELVORO.Core.Resources.StringTable.xF().Length;
            symbol = withSuffix.Substring(0, withSuffix.Length - j);
        }

        return string.IsNullOrWhiteSpace(symbol) ? fallbackTicker : symbol.Trim();
    }

    /// <summary>
    /// Normalizes an Alpaca crypto symbol to slash-delimited pair form, stripping a venue suffix
    /// and inserting the separator before a known quote currency.
    /// </summary>
    public static string NormalizeAlpacaCryptoSymbol(string symbolText, string fallbackTicker = "")
    {
        // Uppercasing first lets the later ordinal EndsWith checks match input of any case.
        var symbol = (symbolText ?? fallbackTicker).Trim().ToUpperInvariant();
        foreach (var suffix in new[] { WELVORO.Core.Resources.StringTable.xf(), WELVORO.Core.Resources.StringTable.xG(), WELVORO.Core.Resources.StringTable.xF() })
        {
            if (!symbol.EndsWith(suffix, StringComparison.Ordinal))
                continue;

            symbol = symbol.Substring(0, symbol.Length - suffix.Length);
            break;
        }

        // Text that already has a slash keeps its own split point; quote detection runs only for
        // joined pairs.
        if (!symbol.Contains('/'))
        {
            // First matching quote wins, so the order of this array decides how ambiguous endings
            // are split.
            foreach (var quote in new[] { WELVORO.Core.Resources.StringTable.jY(), WELVORO.Core.Resources.StringTable.jy(), WELVORO.Core.Resources.StringTable.cf(), WELVORO.Core.Resources.StringTable.cd() })
            {
                // Requiring the symbol to be strictly longer than the quote keeps the base part
                // non-empty.
                if (symbol.Length <= quote.Length || !symbol.EndsWith(quote, StringComparison.Ordinal))
                    continue;

                symbol = symbol.Substring(0, symbol.Length - quote.Length) + WELVORO.Core.Resources.StringTable.dR() + quote;
                break;
            }
        }

        // Splitting on '/' must give exactly two non-empty ASCII alphanumeric parts; "A/B/C" has
        // three parts and "AB-C/D" has a hyphen, so both throw.
        var parts = symbol.Split('/');
        if (parts.Length != 2 || parts.Any(IsInvalidPairPart))
            throw new ArgumentException(WELVORO.Core.Resources.StringTable.xg(), WELVORO.Core.Resources.StringTable.oz());

        return symbol;
    }

    /// <summary>
    /// The result is always tagged as crypto on the Alpaca crypto market; invalid pairs surface as
    /// the normalizer's ArgumentException.
    /// </summary>
    private static Symbol ParseAlpacaCrypto(string raw)
    {
        return new Symbol(NormalizeAlpacaCryptoSymbol(raw, WELVORO.Core.Resources.StringTable.Cl()), AssetClass.Crypto, Market.AlpacaCrypto);
    }

    /// <summary>
    /// Normalizes a Binance symbol to slash-delimited pair form, stripping the venue suffix
    /// and inserting the separator before a known quote currency.
    /// </summary>
    public static string NormalizeBinanceSymbol(string symbolText, string fallbackTicker = "")
    {
        var symbol = (symbolText ?? fallbackTicker).Trim().ToUpperInvariant();
        // On an ordinal match of the table suffix, the last eight characters are dropped.
        if (symbol.EndsWith(WELVORO.Core.Resources.StringTable.xH(), StringComparison.Ordinal))
            symbol = symbol.Substring(0, symbol.Length - 8);

        if (!symbol.Contains('/'))
        {
            // Scanned in order with the first match winning, as in the Alpaca crypto version but
            // with a longer list.
            var quotes = new[]
            {
                WELVORO.Core.Resources.StringTable.xh(), WELVORO.Core.Resources.StringTable.jY(), WELVORO.Core.Resources.StringTable.jy(), WELVORO.Core.Resources.StringTable.xI(), WELVORO.Core.Resources.StringTable.xi(), WELVORO.Core.Resources.StringTable.xJ(), WELVORO.Core.Resources.StringTable.cd(), WELVORO.Core.Resources.StringTable.cE(), WELVORO.Core.Resources.StringTable.xj(),
                WELVORO.Core.Resources.StringTable.cf(), WELVORO.Core.Resources.StringTable.cG(), WELVORO.Core.Resources.StringTable.cg(), WELVORO.Core.Resources.StringTable.ch(), WELVORO.Core.Resources.StringTable.xK(), WELVORO.Core.Resources.StringTable.cN(), WELVORO.Core.Resources.StringTable.cH(), WELVORO.Core.Resources.StringTable.cm()
            };
            foreach (var quote in quotes)
            {
                if (symbol.Length <= quote.Length || !symbol.EndsWith(quote, StringComparison.Ordinal))
                    continue;

                symbol = symbol.Substring(0, symbol.Length - quote.Length) + WELVORO.Core.Resources.StringTable.dR() + quote;
                break;
            }
        }

        // Same two-part validation as the Alpaca crypto normalizer, with its own error message.
        var parts = symbol.Split('/');
        if (parts.Length != 2 || parts.Any(IsInvalidPairPart))
            throw new ArgumentException(WELVORO.Core.Resources.StringTable.xk(), WELVORO.Core.Resources.StringTable.oz());

        return symbol;
    }

    /// <summary>Normalizes an Interactive Brokers symbol by stripping the routing suffix.</summary>
    public static string NormalizeInteractiveBrokersSymbol(string symbolText, string fallbackTicker = "")
    {
        var symbol = symbolText?.Trim() ?? fallbackTicker;
        // One case-insensitive suffix strip, then the same blank-to-fallback rule as the other
        // string normalizers.
        if (symbol.EndsWith(WELVORO.Core.Resources.StringTable.oY(), StringComparison.OrdinalIgnoreCase))
        {
            var withSuffix = symbol;
            var j = WELVORO.Core.Resources.StringTable.oY().Length;
            symbol = withSuffix.Substring(0, withSuffix.Length - j);
        }

        return string.IsNullOrWhiteSpace(symbol) ? fallbackTicker : symbol.Trim();
    }

    /// <summary>
    /// Normalizes a Massive symbol by stripping a known suffix and normalizing the share-class separator.
    /// </summary>
    public static string NormalizeMassiveSymbol(string symbolText, string fallbackTicker = "")
    {
        var symbol = symbolText?.Trim() ?? fallbackTicker;
        // Four candidate suffixes, case-insensitive, first match only.
        foreach (var suffix in new[] { WELVORO.Core.Resources.StringTable.xL(), WELVORO.Core.Resources.StringTable.xl(), WELVORO.Core.Resources.StringTable.xM(), WELVORO.Core.Resources.StringTable.xm() })
        {
            if (!symbol.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                continue;

            var withSuffix = symbol;
            var span = suffix.Length;
            symbol = withSuffix.Substring(0, withSuffix.Length - span);
            break;
        }

        // Share-class rewriting runs only on a non-blank, trimmed result; the fallback is returned
        // as given.
        return string.IsNullOrWhiteSpace(symbol) ? fallbackTicker : NormalizeShareClassSeparator(symbol.Trim());
    }

    /// <summary>Normalizes a Massive reference symbol.</summary>
    public static string NormalizeMassiveReferenceSymbol(string symbolText) =>
        NormalizeMassiveSymbol(symbolText, WELVORO.Core.Resources.StringTable.Cl());

    /// <summary>
    /// Rewrites a trailing one-letter share class: at least three characters, '-' or '/' second to
    /// last, an ASCII letter last, and an all-ASCII-alphanumeric prefix. "A-B" qualifies and
    /// becomes "A" plus the table separator plus "B"; "AB.C-D" is left alone because its prefix
    /// contains '.'.
    /// </summary>
    private static string NormalizeShareClassSeparator(string symbol)
    {
        if (symbol.Length >= 3
            && (symbol[^2] == '-' || symbol[^2] == '/')
            && char.IsAsciiLetter(symbol[^1])
            && symbol.Substring(0, symbol.Length - 2).All(char.IsAsciiLetterOrDigit))
        {
            return symbol.Substring(0, symbol.Length - 2) + WELVORO.Core.Resources.StringTable.bE() + symbol[^1];
        }

        return symbol;
    }

    /// <summary>
    /// True when <paramref name="symbol"/> contains a lowercase ASCII letter and no uppercase ASCII letter after the first character.
    /// </summary>
    public static bool CanRetryMassiveReferenceUppercase(string symbol) =>
        symbol.Any(char.IsAsciiLetterLower) && !symbol.Skip(1).Any(char.IsAsciiLetterUpper);

    /// <summary>Normalizes a Massive archive ticker to uppercase; mixed-case tickers are rejected.</summary>
    public static string NormalizeMassiveArchiveTicker(string ticker)
    {
        // Uses Unicode IsLower/IsUpper, so any string with both cases throws; all-lower or
        // all-upper input passes.
        if (ticker.Any(char.IsLower) && ticker.Any(char.IsUpper))
            throw new ArgumentException(WELVORO.Core.Resources.StringTable.xN(), WELVORO.Core.Resources.StringTable.lM());

        // The separator is rewritten before uppercasing, so a lowercase share-class letter still
        // passes the ASCII-letter test.
        return NormalizeShareClassSeparator(ticker).ToUpperInvariant();
    }

    /// <summary>Normalizes a Rithmic symbol by removing a known exchange suffix.</summary>
    public static string NormalizeRithmicSymbol(string symbolText, string fallbackTicker = "")
    {
        // The exchange half of the split is discarded; CQG below uses the same rule.
        return SplitFuturesExchange(symbolText, fallbackTicker).Item1;
    }

    /// <summary>Normalizes a CQG symbol by removing a known exchange suffix.</summary>
    public static string NormalizeCqgSymbol(string symbolText, string fallbackTicker = "")
    {
        return SplitFuturesExchange(symbolText, fallbackTicker).Item1;
    }

    /// <summary>
    /// Splits a futures symbol into its uppercase ticker and a known exchange code, if one follows a <c>.</c> or <c>:</c>.
    /// </summary>
    public static (string CleanSymbol, string Exchange) SplitFuturesExchange(string symbolText, string fallbackTicker = "")
    {
        // Exchange stays null unless a whitelisted code is found.
        var raw = symbolText?.Trim() ?? fallbackTicker;
        string exchange = null;
        foreach (var suffix in FuturesSymbolSuffixes)
        {
            if (!raw.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                continue;

            raw = raw.Substring(0, raw.Length - suffix.Length);
            break;
        }

        raw = raw.Trim();
        // A blank remainder returns the fallback without uppercasing it.
        if (string.IsNullOrWhiteSpace(raw))
            return (fallbackTicker, exchange);

        // The last '.' or ':' must have text on both sides; with idx 0 or at the end nothing is
        // split. For "ESZ4.XYZ" the candidate is "XYZ", and the ticker stays "ESZ4.XYZ" unless XYZ
        // is whitelisted.
        var idx = raw.LastIndexOfAny(new[] { '.', ':' });
        if (idx > 0 && idx < raw.Length - 1)
        {
            var candidate = raw.Substring(idx + 1).Trim().ToUpperInvariant();
            // One trailing table entry is trimmed from the candidate before the whitelist check,
            // so such a decorated code can still match.
            if (candidate.EndsWith(WELVORO.Core.Resources.StringTable.xn(), StringComparison.Ordinal))
                candidate = candidate.Substring(0, candidate.Length - WELVORO.Core.Resources.StringTable.xn().Length);

            if (KnownFuturesExchanges.Contains(candidate, StringComparer.Ordinal))
            {
                exchange = candidate;
                raw = raw.Substring(0, idx);
            }
        }

        // The ticker is uppercased here; the exchange was uppercased when it was taken.
        return (raw.ToUpperInvariant(), exchange);
    }

    /// <summary>
    /// The blank check matters only when the fallback itself is blank, since non-blank input always
    /// yields a non-blank ticker.
    /// </summary>
    private static Symbol ParseRithmic(string raw)
    {
        var ticker = NormalizeRithmicSymbol(raw, WELVORO.Core.Resources.StringTable.Cl());
        if (string.IsNullOrWhiteSpace(ticker))
            throw new ArgumentException(WELVORO.Core.Resources.StringTable.xD(), WELVORO.Core.Resources.StringTable.oz());

        return new Symbol(ticker, AssetClass.Future, Market.Rithmic);
    }

    private static Symbol ParseCqg(string raw)
    {
        var ticker = NormalizeCqgSymbol(raw, WELVORO.Core.Resources.StringTable.Cl());
        if (string.IsNullOrWhiteSpace(ticker))
            throw new ArgumentException(WELVORO.Core.Resources.StringTable.xD(), WELVORO.Core.Resources.StringTable.oz());

        return new Symbol(ticker, AssetClass.Future, Market.Cqg);
    }

    /// <summary>
    /// Interactive Brokers text is uppercased, then its ending picks the class: two endings remove
    /// four characters and mean CFD, two more remove four and mean Equity, one removes six and
    /// means Equity.
    /// </summary>
    private static Symbol ParseIbkr(string raw)
    {
        var normalized = NormalizeInteractiveBrokersSymbol(raw, WELVORO.Core.Resources.StringTable.Cl()).ToUpperInvariant();
        string ticker;
        AssetClass? assetClass = null;
        if (normalized.EndsWith(WELVORO.Core.Resources.StringTable.lm(), StringComparison.OrdinalIgnoreCase) || normalized.EndsWith(WELVORO.Core.Resources.StringTable.lO(), StringComparison.OrdinalIgnoreCase))
        {
            ticker = normalized.Substring(0, normalized.Length - 4);
            assetClass = AssetClass.CFD;
        }
        else if (normalized.EndsWith(WELVORO.Core.Resources.StringTable.xO(), StringComparison.OrdinalIgnoreCase) || normalized.EndsWith(WELVORO.Core.Resources.StringTable.xo(), StringComparison.OrdinalIgnoreCase))
        {
            ticker = normalized.Substring(0, normalized.Length - 4);
            assetClass = AssetClass.Equity;
        }
        else if (normalized.EndsWith(WELVORO.Core.Resources.StringTable.xP(), StringComparison.OrdinalIgnoreCase))
        {
            ticker = normalized.Substring(0, normalized.Length - 6);
            assetClass = AssetClass.Equity;
        }
        else
        {
            ticker = normalized;
        }

        // With no recognized ending the generic parser infers the asset class, but the market is
        // always forced to Interactive Brokers.
        if (!assetClass.HasValue)
        {
            var parsed = Symbol.Parse(ticker);
            return new Symbol(parsed.Ticker, parsed.AssetClass, Market.InteractiveBrokers);
        }

        var symbol = new Symbol(ticker, assetClass.Value, Market.InteractiveBrokers);
        return symbol;
    }

    /// <summary>
    /// Asset class comes from the generic parser; only the market is replaced.
    /// </summary>
    private static Symbol ParseAlpaca(string raw)
    {
        var parsed = Symbol.Parse(NormalizeAlpacaSymbol(raw, WELVORO.Core.Resources.StringTable.Cl()).ToUpperInvariant());
        return new Symbol(parsed.Ticker, parsed.AssetClass, Market.Alpaca);
    }

    /// <summary>
    /// The ticker is uppercased before CTraderAssetClassRules sees it, so the class rules only
    /// receive uppercase text.
    /// </summary>
    private static Symbol ParseCTrader(string raw)
    {
        var ticker = NormalizeCTraderSymbol(raw, WELVORO.Core.Resources.StringTable.Cl()).ToUpperInvariant();
        var symbol = new Symbol(ticker, CTraderAssetClassRules.Determine(ticker), Market.CTrader);
        return symbol;
    }

    /// <summary>
    /// The archive step can throw on mixed-case input after the suffix and separator clean-up.
    /// </summary>
    private static Symbol ParseMassiveEquity(string raw)
    {
        var ticker = NormalizeMassiveArchiveTicker(NormalizeMassiveSymbol(raw, WELVORO.Core.Resources.StringTable.Cl()));
        var symbol = new Symbol(ticker, GetMassiveAssetClass(ticker), Market.Massive);
        return symbol;
    }

    /// <summary>
    /// Only text whose uppercased form ends with the table entry is considered. Its root, without
    /// the last four characters, must look like a futures symbol to become a Future. The stored
    /// ticker keeps the full uppercased text including that ending; every other case parses the
    /// original raw text.
    /// </summary>
    private static Symbol ParseCustom(string raw)
    {
        var normalized = raw.Trim().ToUpperInvariant();
        if (!normalized.EndsWith(WELVORO.Core.Resources.StringTable.xp(), StringComparison.Ordinal))
            return Symbol.Parse(raw);

        var root = normalized.Substring(0, normalized.Length - 4);
        return LooksLikeFuturesSymbol(root)
            ? new Symbol(normalized, AssetClass.Future, Market.Custom)
            : Symbol.Parse(raw);
    }

    /// <summary>Derives the <see cref="AssetClass"/> from a Massive ticker string.</summary>
    public static AssetClass GetMassiveAssetClass(string ticker)
    {
        // Futures detection wins over the generic parser, which sees only the uppercased ticker.
        var normalized = ticker.ToUpperInvariant();
        if (LooksLikeFuturesSymbol(normalized))
            return AssetClass.Future;
        else
            return Symbol.Parse(normalized).AssetClass;
    }

    /// <summary>
    /// A symbol is futures-like if it starts with the table separator, ends with either of two
    /// table entries, or has an interior character from a table set followed only by digits.
    /// </summary>
    private static bool LooksLikeFuturesSymbol(string symbol)
    {
        if (symbol.StartsWith(WELVORO.Core.Resources.StringTable.dR(), StringComparison.Ordinal))
            return true;

        if (symbol.EndsWith(WELVORO.Core.Resources.StringTable.xQ(), StringComparison.OrdinalIgnoreCase) || symbol.EndsWith(WELVORO.Core.Resources.StringTable.xq(), StringComparison.OrdinalIgnoreCase))
            return true;

        // Shorter symbols cannot have an interior character with digits after it.
        if (symbol.Length < 3)
            return false;

        // Only positions 1 through Length-2 are tested, so at least one character follows; in a
        // five-character symbol a hit at position 2 needs positions 3 and 4 to be digits.
        for (var i = 1; i < symbol.Length - 1; i++)
        {
            if (!WELVORO.Core.Resources.StringTable.xR().Contains(symbol[i]))
                continue;

            if (symbol.Substring(i + 1).All(char.IsDigit))
                return true;
        }

        return false;
    }

    private static bool IsInvalidPairPart(string part)
    {
        // An empty part covers inputs such as "A/" or "/B".
        return part.Length == 0 || !part.All(char.IsAsciiLetterOrDigit);
    }
}
