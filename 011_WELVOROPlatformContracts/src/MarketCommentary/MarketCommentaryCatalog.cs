/*
 * Holds the fixed string vocabularies for market commentary items: kinds, impact levels,
 * directions, confirmation states and tag types. Each vocabulary has constants and a frozen
 * ordinal All set for membership checks. The tag catalog adds the known currencies, indices,
 * markets and sectors. It also has an alias table that maps index symbols onto canonical keys, and
 * shape checks for FX pairs and equity tickers. All state is static and read-only, so nothing
 * needs to be set up first.
 */
using System.Collections.Frozen;
using System.Linq;

namespace WELVORO.Platform.Contracts.MarketCommentary;

public static class MarketCommentaryKinds
{
    public const string News = "news";
    public const string SessionWrap = "session-wrap";
    public const string InstrumentNote = "instrument-note";
    public const string EventPreview = "event-preview";
    public const string EventReview = "event-review";
    public const string WeekAhead = "week-ahead";
    public const string WeekWrap = "week-wrap";
    /// <summary>
    /// Membership is ordinal and case-sensitive, so "News" is not a kind. The same holds for the
    /// All sets of the other vocabularies below.
    /// </summary>
    public static readonly FrozenSet<string> All = new[] { News, SessionWrap, InstrumentNote, EventPreview, EventReview, WeekAhead, WeekWrap }.ToFrozenSet(StringComparer.Ordinal);
}

public static class MarketCommentaryImpact
{
    public const string Low = "low";
    public const string Medium = "medium";
    public const string High = "high";
    public static readonly FrozenSet<string> All = new[] { Low, Medium, High }.ToFrozenSet(StringComparer.Ordinal);
    /// <summary>
    /// Gives impact levels an order: high 3, medium 2, low 1. Matching is exact and case-sensitive,
    /// so anything else, such as "High" or an empty string, ranks 0, below low.
    /// </summary>
    public static int Rank(string impact) => impact switch { High => 3, Medium => 2, Low => 1, _ => 0 };
}

public static class MarketCommentaryDirections
{
    public const string Bullish = "bullish";
    public const string Bearish = "bearish";
    public const string Mixed = "mixed";
    public static readonly FrozenSet<string> All = new[] { Bullish, Bearish, Mixed }.ToFrozenSet(StringComparer.Ordinal);
}

public static class MarketCommentaryConfirmation
{
    public const string Confirmed = "confirmed";
    public const string Unconfirmed = "unconfirmed";
    public static readonly FrozenSet<string> All = new[] { Confirmed, Unconfirmed }.ToFrozenSet(StringComparer.Ordinal);
}

public static class MarketCommentaryTagTypes
{
    public const string Equity = "equity";
    public const string FxPair = "fx-pair";
    public const string Index = "index";
    public const string Currency = "currency";
    public const string Sector = "sector";
    public const string Market = "market";
    public static readonly FrozenSet<string> All = new[] { Equity, FxPair, Index, Currency, Sector, Market }.ToFrozenSet(StringComparer.Ordinal);
}

public static class MarketCommentaryTagCatalog
{
    public const int MaximumTagsPerItem = 5;
    /// <summary>Joins a ticker and its one-letter share class in a symbol key (BRK.B).</summary>
    public const string CompoundSymbolKeySeparator = ".";
    /// <summary>
    /// Twenty uppercase three-letter codes. The list keeps this order, while CurrencySet serves
    /// ordinal lookups, so lowercase codes are not found.
    /// </summary>
    public static readonly IReadOnlyList<string> Currencies = ["USD", "EUR", "JPY", "GBP", "CHF", "CAD", "AUD", "NZD", "SEK", "NOK", "DKK", "SGD", "HKD", "CNH", "CNY", "MXN", "BRL", "TRY", "ZAR", "INR"];
    public static readonly FrozenSet<string> CurrencySet = Currencies.ToFrozenSet(StringComparer.Ordinal);
    /// <summary>
    /// Maps each canonical index key to its market. Every value here appears in Markets, though
    /// GLOBAL has no index. Keys match case-sensitively, unlike IndexAliases.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Indices = new Dictionary<string, string>(StringComparer.Ordinal) { ["SPX"] = "US", ["DJI"] = "US", ["NDX"] = "US", ["RUT"] = "US", ["FTSE"] = "UK", ["SX5E"] = "EUROZONE", ["DAX"] = "EUROZONE", ["CAC40"] = "EUROZONE", ["IBEX"] = "EUROZONE", ["FTSEMIB"] = "EUROZONE", ["AEX"] = "EUROZONE", ["BEL20"] = "EUROZONE", ["N225"] = "JAPAN", ["HSI"] = "CHINA", ["CSI300"] = "CHINA", ["ASX200"] = "APAC" }.ToFrozenDictionary(StringComparer.Ordinal);
    /// <summary>
    /// Maps tickers, vendor symbols, tracking funds and written-out names onto the keys of Indices,
    /// ignoring case: "qqq" and "Nasdaq 100" both give "NDX". Each canonical key also maps to
    /// itself.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> IndexAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["SPX"] = "SPX", ["^GSPC"] = "SPX", ["^SPX"] = "SPX", ["S&P 500"] = "SPX", ["SP500"] = "SPX", ["S&P500"] = "SPX", ["SPY"] = "SPX", ["DJI"] = "DJI", ["^GDOW"] = "DJI", ["^DJI"] = "DJI", ["DOW"] = "DJI", ["DOW JONES"] = "DJI", ["DIA"] = "DJI", ["DJIA"] = "DJI", ["NDX"] = "NDX", ["^NDX"] = "NDX", ["NDX.X"] = "NDX", ["NASDAQ 100"] = "NDX", ["QQQ"] = "NDX", ["NASDAQ100"] = "NDX", ["NASDAQ-100"] = "NDX", ["RUT"] = "RUT", ["^RUT"] = "RUT", ["^RUT.X"] = "RUT", ["RUSSELL 2000"] = "RUT", ["IWM"] = "RUT", ["FTSE"] = "FTSE", ["^FTSE"] = "FTSE", ["FTSE 100"] = "FTSE", ["SX5E"] = "SX5E", ["^STOXX50E"] = "SX5E", ["EURO STOXX 50"] = "SX5E", ["STOXX50E"] = "SX5E", ["EUROSTOXX50"] = "SX5E", ["DAX"] = "DAX", ["^GDAXI"] = "DAX", ["DAX 40"] = "DAX", ["CAC40"] = "CAC40", ["^FCHI"] = "CAC40", ["CAC"] = "CAC40", ["CAC 40"] = "CAC40", ["IBEX"] = "IBEX", ["^IBEX"] = "IBEX", ["IBEX 35"] = "IBEX", ["FTSEMIB"] = "FTSEMIB", ["FTSEMIB.MI"] = "FTSEMIB", ["AEX"] = "AEX", ["^AEX"] = "AEX", ["BEL20"] = "BEL20", ["^BFX"] = "BEL20", ["BEL 20"] = "BEL20", ["N225"] = "N225", ["^N225"] = "N225", ["NIKKEI 225"] = "N225", ["NIKKEI"] = "N225", ["NKY"] = "N225", ["HSI"] = "HSI", ["^HSI"] = "HSI", ["HANG SENG"] = "HSI", ["CSI300"] = "CSI300", ["000300.SS"] = "CSI300", ["CSI 300"] = "CSI300", ["ASX200"] = "ASX200", ["^AXJO"] = "ASX200", ["ASX 200"] = "ASX200" }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    public static readonly IReadOnlyList<string> Markets = ["US", "UK", "EUROZONE", "JAPAN", "CHINA", "APAC", "GLOBAL"];
    public static readonly FrozenSet<string> MarketSet = Markets.ToFrozenSet(StringComparer.Ordinal);
    public static readonly IReadOnlyList<string> Sectors = ["technology", "financials", "energy", "healthcare", "consumer-discretionary", "consumer-staples", "industrials", "materials", "utilities", "real-estate", "communications"];
    public static readonly FrozenSet<string> SectorSet = Sectors.ToFrozenSet(StringComparer.Ordinal);
    /// <summary>
    /// True only for six characters that split into two different listed currencies. "EURUSD"
    /// passes, "USDUSD" fails the inequality test, and "eurusd" fails because CurrencySet is
    /// case-sensitive. The length test runs first, so the slices never see a shorter string.
    /// </summary>
    public static bool IsFxPair(string id) => id.Length == 6 && CurrencySet.Contains(id[..3]) && CurrencySet.Contains(id[3..]) && !string.Equals(id[..3], id[3..], StringComparison.Ordinal);
    /// <summary>
    /// Accepts one to five letters A–Z, optionally followed by '.' and exactly one uppercase
    /// letter, at most seven characters in all. The split is at the first dot: "BRK.B" passes,
    /// while "BRK.b" and "A.B.C" (suffix "B.C") fail. "." also fails, because its ticker part is
    /// empty.
    /// </summary>
    public static bool IsEquityTickerShape(string id) { if (id.Length is < 1 or > 7) return false; var i = id.IndexOf('.'); var t = i < 0 ? id : id[..i]; var s = i < 0 ? string.Empty : id[(i + 1)..]; if (t.Length is < 1 or > 5 || !t.All(ch => ch is >= 'A' and <= 'Z')) return false; if (i < 0) return true; return s.Length == 1 && s[0] is >= 'A' and <= 'Z'; }
}
