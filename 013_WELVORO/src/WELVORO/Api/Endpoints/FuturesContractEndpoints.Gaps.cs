using WELVORO.Core.Futures;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Endpoints;

public static partial class FuturesContractEndpoints
{
    /// <summary>A root or contract code, trimmed and upper-cased; false when blank.</summary>
    private static bool TryNormalizeCode(string? code, out string normalized)
    {
        normalized = code?.Trim().ToUpperInvariant() ?? string.Empty;
        return normalized.Length > 0;
    }

    private static string NormalizeExchange(string? exchange) => exchange?.Trim().ToUpperInvariant() ?? string.Empty;

    /// <summary>A missing mode keeps the default policy's; a named one must be a roll mode's name.</summary>
    private static bool TryParseRollMode(string? mode, out FuturesRollMode parsed)
    {
        if (string.IsNullOrWhiteSpace(mode))
        {
            parsed = FuturesRollPolicy.Default.Mode;
            return true;
        }

        return LiveBrokerFuturesWire.TryParseRollMode(mode, out parsed);
    }
}
