using System.Text;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The name lists and token tests behind <see cref="IsExecutionEconomicsParameter"/>, the
/// position-sizing test, and the check the optimization and walk-forward starts run on ranges.
/// </summary>
public static partial class StrategyOptimizationParameterFilter
{
    // Names the token and substring tests would misread as costs.
    private static readonly HashSet<string> NonEconomicsNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "TaskStartHour",
        "TaskStartMinute",
    };

    // Normalized (lowercase, letters and digits only) names that are execution costs.
    private static readonly HashSet<string> EconomicsNames = new(StringComparer.Ordinal)
    {
        "commission",
        "commissionpermillion",
        "slippage",
        "slippagepips",
        "spread",
        "spreadpips",
        "swaplong",
        "swapshort",
        "fee",
        "fees",
    };

    private static readonly HashSet<string> PositionSizingNames = new(StringComparer.Ordinal)
    {
        "lots",
        "lotsize",
        "volume",
        "quantity",
        "positionsize",
        "riskpercent",
        "riskpertrade",
        "units",
    };

    /// <summary>Position sizing: a known sizing name, or a name whose words are lot, volume or quantity, or position and size.</summary>
    public static bool IsPositionSizingParameter(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        if (PositionSizingNames.Contains(Normalize(name)))
            return true;
        var tokens = Tokenize(name);
        return tokens.Contains("lot") || tokens.Contains("lots") || tokens.Contains("volume") || tokens.Contains("quantity")
               || (tokens.Contains("position") && tokens.Contains("size"));
    }

    /// <summary>
    /// The ranged names that a strategy optimization may not search: position sizing and execution
    /// costs, in the request's order, each once.
    /// </summary>
    public static IReadOnlyList<string> FindDisallowedOptimizationParameters(IEnumerable<ParameterRange>? parameters) =>
        (parameters ?? Enumerable.Empty<ParameterRange>())
            .Select(parameter => parameter.Name)
            .Where(name => IsPositionSizingParameter(name) || IsExecutionEconomicsParameter(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static string Normalize(string name)
    {
        var builder = new StringBuilder(name.Length);
        foreach (var character in name)
        {
            if (char.IsLetterOrDigit(character))
                builder.Append(char.ToLowerInvariant(character));
        }
        return builder.ToString();
    }

    private static bool IsCostToken(string token) =>
        token is "commission" or "commissions" or "fee" or "fees" or "slippage" or "swap" or "swaps" or "cost" or "costs";

    private static bool IsBidToken(string token) => token == "bid";

    private static bool IsAskToken(string token) => token == "ask";

    private static bool IsSpreadSideToken(string token) => token is "bid" or "ask" or "long" or "short" or "buy" or "sell";

    private static void Commit(StringBuilder current, HashSet<string> tokens)
    {
        if (current.Length == 0)
            return;
        tokens.Add(current.ToString());
        current.Clear();
    }
}
