/*
 * Defines the two accepted transport names for Massive live stock data and maps input text onto
 * one of them.
 */
namespace WELVORO.Core.Configuration;

public static class MassiveLiveTransportIds
{
    public const string WebSocket = "websocket";
    public const string Rest = "rest";

    public static string Normalize(string value)
    {
        // " WebSocket " becomes "websocket"; null or any other value throws.
        var normalized = value?.Trim().ToLowerInvariant();
        return normalized is WebSocket or Rest
            ? normalized
            : throw new InvalidOperationException(
                $"Unsupported Massive live Stock transport '{value}'. Expected '{WebSocket}' or '{Rest}'.");
    }
}
