/*
 * Normalizes the Interactive Brokers connection type and checks TWS socket settings. A blank type
 * means web-api, and only the two known names are accepted.
 */
namespace WELVORO.Core.Configuration;

public static class InteractiveBrokersConnectionTypes
{
    public const string WebApi = "web-api";

    public const string Tws = "tws";

    /// <summary>TWS or Gateway on this machine, the default socket host.</summary>
    public const string LocalTwsHost = "127.0.0.1";

    /// <summary>
    /// Trims and lowercases first, so " TWS " becomes "tws" and a whitespace-only value becomes
    /// web-api; any other text throws.
    /// </summary>
    public static string Normalize(string? value)
    {
        string normalized = value?.Trim().ToLowerInvariant() switch
        {
            null or "" => WebApi,
            WebApi => WebApi,
            Tws => Tws,
            _ => throw new InvalidOperationException("Interactive Brokers connectionType must be 'web-api' or 'tws'.")
        };

        return normalized;
    }

    /// <summary>
    /// Throws for an unrecognized value instead of returning false.
    /// </summary>
    public static bool IsTws(string? value)
        => Normalize(value) == Tws;

    /// <summary>
    /// The host must parse as a DNS name or IP address. For example, port 0, clientId 0 or a
    /// timeout of 121 seconds each make the result false.
    /// </summary>
    public static bool IsValidSocket(string? host, int port, int clientId, int timeoutSeconds)
    {
        return !string.IsNullOrWhiteSpace(host)
               && Uri.CheckHostName(host.Trim()) != UriHostNameType.Unknown
               && port is > 0 and <= 65_535
               && clientId >= 1
               && timeoutSeconds is >= 1 and <= 120;
    }

    /// <summary>
    /// Throwing form of IsValidSocket, for callers that must stop on bad settings.
    /// </summary>
    public static void ValidateSocket(string? host, int port, int clientId, int timeoutSeconds)
    {
        if (!IsValidSocket(host, port, clientId, timeoutSeconds))
            throw new InvalidOperationException(
                  "Interactive Brokers TWS mode requires a valid local host, port, positive clientId, and timeout from 1 through 120 seconds.");
    }
}
