/*
 * Decides whether a strategy optimization parameter name is an execution-economics setting, such
 * as a cost, commission or bid/ask spread. It checks the raw name against an exclusion set, then
 * the normalized name against a known set, and only then falls back to word-level heuristics over
 * tokens from Tokenize.
 */
using System.Text;

namespace WELVORO.Api.Services;

public static partial class StrategyOptimizationParameterFilter
{
    public const string StrategyPurpose = "Strategy";
    public const string PositionSizingPurpose = "PositionSizing";
    public const string ExecutionEconomicsPurpose = "ExecutionEconomics";
    public const string ExecutionPolicyPurpose = "ExecutionPolicy";

    /// <summary>
    /// Null or blank names return false.
    /// </summary>
    public static bool IsExecutionEconomicsParameter(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;

        // The exclusion set is checked on the raw name, before normalization, so it wins over
        // every later match.
        if (NonEconomicsNames.Contains(name))
            return false;

        var normalized = Normalize(name);
        if (EconomicsNames.Contains(normalized))
            return true;

        var tokens = Tokenize(name);

        // Bid and ask only count when both appear, e.g. "BidAskOffset"; "spread" needs a side
        // token alongside it.
        return tokens.Any(IsCostToken)
               || (tokens.Any(IsBidToken) && tokens.Any(IsAskToken))
               || (tokens.Contains("spread") && tokens.Any(IsSpreadSideToken))
               || normalized.Contains("commission", StringComparison.Ordinal)
               || normalized.Contains("askstart", StringComparison.Ordinal)
               || normalized.Contains("askspread", StringComparison.Ordinal);
    }

    /// <summary>
    /// Splits on non-alphanumerics and camel-case boundaries, lowercasing each token. "HTTPServer"
    /// gives "http" and "server", because 'S' follows an upper letter but precedes a lower one.
    /// </summary>
    private static HashSet<string> Tokenize(string value)
    {
        var tokens = new HashSet<string>(StringComparer.Ordinal);
        var current = new StringBuilder(value.Length);

        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (!char.IsLetterOrDigit(character))
            {
                Commit(current, tokens);
                continue;
            }

            // A digit never starts a token: "Ask2Start" gives "ask2" and "start".
            var startsNewToken = char.IsUpper(character)
                && (current.Length > 0
                    && (char.IsLower(value[index - 1])
                        || (index + 1 < value.Length && char.IsLower(value[index + 1]))));
            if (startsNewToken)
                Commit(current, tokens);

            current.Append(char.ToLowerInvariant(character));
        }

        Commit(current, tokens);
        return tokens;
    }
}
