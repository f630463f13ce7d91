/*
 * Turns a free-form ticker and optional market string into a Symbol, choosing the venue, asset
 * class and, where needed, an engine instrument identity. Resolve checks the market text in a
 * fixed order: two Alpaca crypto aliases, then the Binance profile aliases, then a general market
 * parse. Resolve uses the public helpers for Binance profiles and cTrader account markets, and
 * other code can use them to read those details back. No state is kept, so every call depends only
 * on its arguments.
 */
using System.Globalization;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using App.Text;
using Market = WELVORO.Core.Models.Market;
using Symbol = WELVORO.Core.Models.Symbol;

namespace WELVORO.Screener;

public static class ScreenerSymbolResolver
{
    public static Symbol Resolve(string ticker, string? market)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ticker, StringTable.GetText39());
        // Both comparisons trim the market and ignore case, so padded or mixed-case aliases still
        // select Alpaca crypto ahead of every other branch.
        if (string.Equals(market?.Trim(), StringTable.GetText40(), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(market?.Trim(), StringTable.GetText41(), StringComparison.OrdinalIgnoreCase))
            return new Symbol(TradingVenueSymbolResolver.NormalizeAlpacaCryptoSymbol(ticker, StringTable.GetText42()), AssetClass.Crypto, Market.Alpaca);

        // A recognised Binance alias stores its profile in the engine identity, so the same ticker
        // under different profiles stays distinguishable.
        if (TryGetBinanceProfile(market, out var profile))
            return new Symbol(TradingVenueSymbolResolver.NormalizeBinanceSymbol(ticker, StringTable.GetText42()), AssetClass.Crypto, Market.Binance, new EngineInstrumentIdentity(StringTable.GetText43() + profile));

        // When parsing fails, resolvedMarket is still set to Manual, so the later checks never
        // compare against an unassigned value.
        var hasMarket = TryParseMarket(market, out var resolvedMarket);
        if (hasMarket && resolvedMarket == Market.Massive)
        {
            // Massive tickers go through the symbol normalizer first and then the archive
            // normalizer, and Symbol.Parse below sees the result.
            ticker = TradingVenueSymbolResolver.NormalizeMassiveArchiveTicker(
                TradingVenueSymbolResolver.NormalizeMassiveSymbol(ticker, StringTable.GetText42()));
        }

        var normalized = Symbol.Parse(ticker);
        // A cTrader account market keeps its trimmed, lower-cased text in the identity, so symbols
        // bound to different accounts stay distinct.
        if (resolvedMarket == Market.CTrader && IsAccountMarket(market))
            return new Symbol(normalized.Ticker, normalized.AssetClass, resolvedMarket, new EngineInstrumentIdentity(StringTable.GetText44() + market!.Trim().ToLowerInvariant()));

        // With no recognisable market, or one equal to what the ticker implies, the parsed symbol
        // is returned unchanged.
        if (!hasMarket || resolvedMarket == normalized.Market)
            return normalized;

        // Tradovate and Rithmic always force the Future asset class, whatever the ticker parsed
        // as.
        var assetClass = resolvedMarket is Market.Tradovate or Market.Rithmic ? AssetClass.Future : normalized.AssetClass;
        return new Symbol(normalized.Ticker, assetClass, resolvedMarket);
    }

    public static string? GetCTraderAccountMarket(Symbol symbol)
    {
        if (symbol.Market != Market.CTrader) return null;
        var identity = symbol.EngineIdentity?.Value;
        // The result is whatever follows the prefix length in the identity; any other identity, or
        // a missing one, gives null.
        return identity?.StartsWith(StringTable.GetText45(), StringComparison.Ordinal) == true ? identity[StringTable.GetText44().Length..] : null;
    }

    public static bool IsAccountMarket(string? market)
    {
        // This is a case-insensitive prefix test on the trimmed text, with one exact value
        // excluded even though it carries the prefix.
        return market is not null
               && market.Trim().StartsWith(StringTable.GetText46(), StringComparison.OrdinalIgnoreCase)
               && !string.Equals(market.Trim(), StringTable.GetText47(), StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryGetCTraderAccountId(string? market, out long accountId)
    {
        accountId = 0;
        // NumberStyles.None allows only digits, and the id must be positive. The rebuilt
        // prefix-plus-id string must equal the input, so a zero-padded "007" suffix parses to 7
        // but fails the round trip. An overflowing suffix fails TryParse.
        return IsAccountMarket(market) &&
               long.TryParse(market!.AsSpan(StringTable.GetText46().Length), NumberStyles.None, CultureInfo.InvariantCulture, out accountId) &&
               accountId > 0 &&
               string.Equals(market, StringTable.GetText46() + accountId.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryGetBinanceProfile(string? market, out string profile)
    {
        var normalized = market?.Trim().ToLowerInvariant();
        // Four aliases map to three profiles, because two aliases share the first. Null or unknown
        // input yields the empty string.
        profile = normalized switch
        {
            var value when value == StringTable.GetText48() => StringTable.GetText52(),
            var value when value == StringTable.GetText49() => StringTable.GetText52(),
            var value when value == StringTable.GetText50() => StringTable.GetText53(),
            var value when value == StringTable.GetText51() => StringTable.GetText54(),
            _ => string.Empty
        };
        return profile.Length > 0;
    }

    public static string GetBinanceProfile(Symbol symbol)
    {
        if (symbol.Market != Market.Binance) throw new ArgumentException(StringTable.GetText55(), StringTable.GetText56());
        var identity = symbol.EngineIdentity?.Value;
        // A missing identity falls back to the same profile as the first identity value. Any
        // unrecognised identity throws rather than guessing.
        string profile = identity switch
        {
            var value when value == StringTable.GetText57() => StringTable.GetText52(),
            null => StringTable.GetText52(),
            var value when value == StringTable.GetText58() => StringTable.GetText53(),
            var value when value == StringTable.GetText59() => StringTable.GetText54(),
            _ => throw new ArgumentException(StringTable.GetText60(), StringTable.GetText56())
        };
        return profile;
    }

    private static bool TryParseMarket(string? value, out Market market)
    {
        market = Market.Manual;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var normalized = value.Trim();
        // Exact enum names, in any case, are tried before the aliases below.
        if (Enum.TryParse(normalized, true, out market))
            return true;

        var profile = normalized.ToLowerInvariant();
        // Any lower-cased value with the account prefix counts as cTrader, including the value
        // that IsAccountMarket excludes.
        if (profile.StartsWith(StringTable.GetText46(), StringComparison.Ordinal))
        {
            market = Market.CTrader;
            return true;
        }

        if (profile == StringTable.GetText61() || profile == StringTable.GetText62() ||
            profile == StringTable.GetText63() || profile == StringTable.GetText47())
        {
            market = Market.CTrader;
            return true;
        }

        // These aliases are recognised but resolve to Manual. The true return still marks them as
        // a given market.
        if (profile == StringTable.GetText53() || profile == StringTable.GetText67() || profile == StringTable.GetText68())
        {
            market = Market.Manual;
            return true;
        }

        if (profile == StringTable.GetText64() || profile == StringTable.GetText65() || profile == StringTable.GetText66())
        {
            market = Market.InteractiveBrokers;
            return true;
        }

        return false;
    }
}
