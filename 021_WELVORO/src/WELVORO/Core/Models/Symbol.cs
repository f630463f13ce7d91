/*
 * Symbol is an immutable value naming an instrument by ticker, asset class, market and an optional
 * engine identity. The constructor normalizes the ticker by market, strips a trailing pm or am
 * from Interactive Brokers CFD tickers, and precomputes both the hash and the text that ToString
 * returns, shaped as Ticker, an optional pm, an underscore and the market, then optionally '#' and
 * the encoded identity. Parse reads a separate text form: an optional '#' token and an optional
 * '.Market' suffix, inferring the asset class and market when they are missing. Equality and the
 * cached hash use the same four parts.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Core.Models;

/// <summary>
/// Trading symbol with asset class and market
/// </summary>
public sealed class Symbol : IEquatable<Symbol>
{
    private readonly string _id;
    private readonly int _hashCode;

    public Symbol(
        string ticker,
        AssetClass assetClass,
        Market market,
        EngineInstrumentIdentity? engineIdentity = null)
    {
        if (string.IsNullOrWhiteSpace(ticker))
        {
            throw new ArgumentException("Ticker cannot be null or empty", nameof(ticker));
        }

        // Massive tickers go through the resolver's own normalization; every other market is
        // simply uppercased.
        var normalized = market == Market.Massive
            ? TradingVenueSymbolResolver.NormalizeMassiveArchiveTicker(ticker)
            : ticker.ToUpperInvariant();
        // Uppercasing comes first, so "eurusdpm" becomes "EURUSDPM" and is cut to "EURUSD".
        if (market == Market.InteractiveBrokers && assetClass == AssetClass.CFD && HasCfdSuffix(normalized))
            normalized = normalized.Substring(0, normalized.Length - 2);
        // Checked again after normalizing: an Interactive Brokers CFD ticker of just "pm" ends up
        // empty here and throws.
        if (string.IsNullOrWhiteSpace(normalized))
            throw new ArgumentException("Ticker cannot be null or empty", nameof(ticker));
        Ticker = normalized;
        AssetClass = assetClass;
        Market = market;
        EngineIdentity = engineIdentity;
        // Cached safely because all four parts are read-only once the constructor finishes.
        _hashCode = HashCode.Combine(Ticker, AssetClass, Market, EngineIdentity);

        // The id always adds "pm" back for Interactive Brokers CFDs, even when the stripped suffix
        // was "am": EURUSD gives "EURUSDpm_InteractiveBrokers".
        var suffix = Market == Market.InteractiveBrokers && AssetClass == AssetClass.CFD ? "pm" : string.Empty;
        var raw = $"{Ticker}{suffix}_{Market}";
        _id = EngineIdentity.HasValue ? $"{raw}#{EngineInstrumentIdentity.Encode(EngineIdentity.Value.Value)}" : raw;
    }

    public string Ticker { get; }
    public AssetClass AssetClass { get; }
    public Market Market { get; }
    public EngineInstrumentIdentity? EngineIdentity { get; }
    
    /// <summary>
    /// Indicates whether this asset class uses QuoteBar data (bid/ask) instead of regular TradeBar data.
    /// Returns true for Forex and CFD asset classes.
    /// </summary>
    public bool UsesQuoteBars => AssetClass switch
    {
        AssetClass.Forex => true,
        AssetClass.CFD => true,
        _ => false
    };

    public override string ToString() => _id;

    /// <summary>Provider-native symbol: same ticker, asset class and market, without the engine identity token.</summary>
    public Symbol ToProviderSymbol()
    {
        // Returns the same instance when there is no identity to drop.
        if (EngineIdentity is null) return this;
        return new Symbol(Ticker, AssetClass, Market, null);
    }

    public Symbol WithEngineIdentity(EngineInstrumentIdentity identity) =>
        new(Ticker, AssetClass, Market, identity);

    public static Symbol Parse(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        EngineInstrumentIdentity? identity = null;
        // Only the text after the last '#' is decoded as the identity, and a '#' at either end
        // throws FormatException.
        var tokenIndex = value.LastIndexOf('#');
        if (tokenIndex >= 0)
        {
            if (tokenIndex == 0 || tokenIndex == value.Length - 1)
                throw new FormatException(value);
            identity = new EngineInstrumentIdentity(EngineInstrumentIdentity.Decode(value[(tokenIndex + 1)..]));
            value = value[..tokenIndex];
        }

        var parsedMarket = Market.USA;
        var marketParsed = false;
        string ticker;
        // A market suffix needs text on both sides of the last '.'. Numeric text is rejected
        // because Enum.TryParse would accept it. Anything that is not a defined market name stays
        // in the ticker, so "ES.5" keeps "ES.5" as its ticker.
        var separator = value.LastIndexOf('.');
        if (separator > 0 && separator < value.Length - 1)
        {
            var marketText = value[(separator + 1)..];
            if (!int.TryParse(marketText, out _) &&
                Enum.TryParse(marketText, true, out parsedMarket) &&
                Enum.IsDefined(parsedMarket))
            {
                ticker = value[..separator];
                marketParsed = true;
            }
            else
            {
                ticker = value;
            }
        }
        else
        {
            ticker = value;
        }

        // When no market name was parsed, the market is default(Market), not the USA value set
        // above.
        var market = marketParsed ? parsedMarket : default;
        // Massive tickers keep their case here and are normalized by the constructor.
        if (market != Market.Massive)
            ticker = ticker.ToUpperInvariant();

        // With no market, or Interactive Brokers, "EURUSDPM" becomes ticker "EURUSD", asset class
        // CFD, market Interactive Brokers.
        if ((!marketParsed || market == Market.InteractiveBrokers) && HasCfdSuffix(ticker))
            return new Symbol(ticker.Substring(0, ticker.Length - 2), AssetClass.CFD, Market.InteractiveBrokers, identity);

        AssetClass assetClass;
        // The crypto and futures markets fix the asset class; in every other case it is inferred
        // from the ticker's shape.
        if (marketParsed && market is Market.Binance or Market.Coinbase)
            assetClass = AssetClass.Crypto;
        else if (marketParsed && market is Market.Rithmic or Market.Cqg)
            assetClass = AssetClass.Future;
        else
            assetClass = Classify(ticker);

        // Forex or CFD tickers with no market name get the cTrader market.
        if (!marketParsed && (assetClass == AssetClass.Forex || assetClass == AssetClass.CFD))
            market = Market.CTrader;

        return new Symbol(ticker, assetClass, market, identity);
    }

    private static bool HasCfdSuffix(string b)
    {
        if (b.EndsWith("pm", StringComparison.OrdinalIgnoreCase) || b.EndsWith("am", StringComparison.OrdinalIgnoreCase))
        { return true; }
        return false;
    }

    private static AssetClass Classify(string b)
    {
        // Two alphanumeric parts split by '/' mean Forex when both are three-letter listed
        // currencies, as in "EUR/USD", and Crypto otherwise, as in "BTC/USDT".
        var parts = b.Split('/');

        if (parts.Length == 2 && parts.All(_ => _.Length > 0 && _.All(char.IsAsciiLetterOrDigit)))
        {
            if (parts.All(_ => _.Length == 3) && IsCurrencyPair(string.Concat(parts)))
                return AssetClass.Forex;
            return AssetClass.Crypto;
        }

        if (b.EndsWith("pm", StringComparison.OrdinalIgnoreCase))
        { return AssetClass.CFD; }

        // A plain six-character ticker such as "GBPJPY" is Forex only if both halves are listed
        // currencies, and anything left over is Equity.
        if (b.Length == 6 && IsCurrencyPair(b))
            return AssetClass.Forex;
        return AssetClass.Equity;
    }

    private static bool IsCurrencyPair(string b)
    {
        string[] validFxAbbreviations =
        [
            "EUR",
            "USD",
            "JPY",
            "AUD",
            "GBP",
            "NZD",
            "CAD",
            "CHF",
            "SEK",
            "NOK",
            "DKK",
            "SGD",
            "HKD",
            "MXN",
            "TRY"
        ];
        // Callers pass exactly six characters, and uppercasing makes the match case-insensitive.
        var first = b[..3].ToUpperInvariant();
        var second = b[3..].ToUpperInvariant();
        if (validFxAbbreviations.Contains(first) && validFxAbbreviations.Contains(second))
        {
            return true; // Currency + Currency (e.g. EURUSD, GBPJPY)
        }

        return false;
    }

    public bool Equals(Symbol? other)
    {
        if (ReferenceEquals(this, other))
            return true;
        if (other is null)
            return false;
            
        // Nullable equality on EngineIdentity treats two missing identities as equal.
        return Ticker == other.Ticker && AssetClass == other.AssetClass 
            && Market == other.Market && EngineIdentity == other.EngineIdentity;
    }

    public override bool Equals(object? obj) => Equals(obj as Symbol);

    public override int GetHashCode() => _hashCode;

    /// <summary>
    /// Two nulls compare equal, and a null against a non-null does not.
    /// </summary>
    public static bool operator ==(Symbol? left, Symbol? right) =>
        left?.Equals(right) ?? right is null;

    public static bool operator !=(Symbol? left, Symbol? right) => !(left == right);
}
