using WELVORO.Core.Futures;

namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Small request-wire helpers shared by remote proxy clients and their verification doubles.
/// </summary>
public static class LiveBrokerFuturesWire
{
    /// <summary>
    /// Parses a JSON enum-name request value without making clients depend on server JSON context types.
    /// </summary>
    public static bool TryParseRollMode(string value, out FuturesRollMode mode)
    {
        mode = FuturesRollMode.OpenInterest;
        // The letters-only check rejects numeric strings such as "1" and comma lists, which
        // Enum.TryParse would otherwise accept.
        if (string.IsNullOrWhiteSpace(value)
            || value.Trim().Any(ch => !char.IsLetter(ch))
            || !Enum.TryParse<FuturesRollMode>(value.Trim(), ignoreCase: true, out mode)
            || !Enum.IsDefined(mode))
        {
            // A failed TryParse can leave another value in mode, so it is reset to the fallback.
            mode = FuturesRollMode.OpenInterest;
            return false;
        }

        return true;
    }

    /// <summary>Normalizes instants to UTC.</summary>
    internal static DateTime NormalizeUtc(DateTime value) =>
        value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };
}
