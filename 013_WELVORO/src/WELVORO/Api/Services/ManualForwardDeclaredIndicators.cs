/*
 * Turns declared indicator identifiers into readable names. Lines pairs each indicator key with a
 * name from ToDisplayName, and Text joins the declaration strings with commas in the order given.
 * ToSignalName drops the first token of a declared identifier, along with any token naming the
 * backtest identifier or its family, and keeps the rest as signal words.
 */
using System.Globalization;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// Builds readable names for declared indicator identifiers and for the signal words of a MACD
/// identifier.
/// </summary>
public static class ManualForwardDeclaredIndicators
{
    private const string MacdSignalSuffix = "_signal";

    private static string ToDisplayName(string? identifier)
    {
        var compact = (identifier ?? string.Empty).Trim();
        var words = compact.Replace('_', ' ').Replace('-', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var identifierWords = string.Join(' ', words).ToLowerInvariant();
        if (compact.Length == 0) return identifierWords;
        // All-letter identifiers of up to four characters become upper case, so 'rsi' gives 'RSI'.
        // Other identifiers have separators turned into spaces, are lower-cased and get a capital
        // first letter, so 'Moving_Average' gives 'Moving average'.
        if (compact.Length <= 4 && compact.All(char.IsLetter)) return compact.ToUpperInvariant();
        var first = char.ToUpperInvariant(identifierWords[0]);
        return first + identifierWords[1..];
    }

    private static string? ToSignalName(string? declaredIdentifier, string? backtestIdentifier, int? signalFastPeriod)
    {
        var tokens = (declaredIdentifier ?? string.Empty).Trim().ToLowerInvariant().Split(['-', '_', ' ', '.'], StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 2) return null;
        var backtestFamily = (backtestIdentifier ?? string.Empty).ToLowerInvariant().Replace(MacdSignalSuffix, string.Empty).Replace(MacdExponentialFeature.Family, string.Empty);
        var wanted = new HashSet<string>((backtestIdentifier ?? string.Empty).ToLowerInvariant().Split(['-', '_', ' '], StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        var familyWithPeriod = signalFastPeriod.HasValue
            ? backtestFamily + signalFastPeriod.Value.ToString(CultureInfo.InvariantCulture)
            : backtestFamily;
        // A token after the first is kept only if it is absent from the backtest identifier's
        // tokens and differs from its family, with or without the fast period.
        var pieces = tokens.Skip(1).Where(token => !wanted.Contains(token) && token != backtestFamily && token != familyWithPeriod).ToList();
        if (pieces.Count == 0) return null;
        var signalWords = string.Join(' ', pieces);
        return char.ToUpperInvariant(signalWords[0]) + signalWords[1..];
    }

    /// <summary>One line a declared indicator, keyed as declared and named for reading.</summary>
    public static List<AlgorithmDeclaredLineInfo> Lines(IEnumerable<AlgorithmIndicatorInfo> indicators) =>
        indicators.Select(indicator => new AlgorithmDeclaredLineInfo(indicator.Key, ToDisplayName(indicator.Key))).ToList();

    /// <summary>The declared lines as one text, in declaration order.</summary>
    public static string Text(IReadOnlyList<string> declarations) => string.Join(", ", declarations);
}
