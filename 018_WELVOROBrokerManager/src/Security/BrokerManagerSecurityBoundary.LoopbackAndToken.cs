using System.Security.Cryptography;

namespace WELVORO.BrokerManager.Security;

public sealed partial class BrokerManagerSecurityBoundary
{
    /// <summary>The health route, which a GET reaches without the bearer token.</summary>
    public const string HealthPath = "/health";

    /// <summary>
    /// True for an origin written exactly as scheme and authority (no path, query, credentials or
    /// trailing slash) whose host is loopback.
    /// </summary>
    public static bool IsCanonicalLoopbackOrigin(string origin) =>
        Uri.TryCreate(origin, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        && string.Equals(origin, uri.GetLeftPart(UriPartial.Authority), StringComparison.Ordinal)
        && IsLoopbackHost(origin);

    /// <summary>
    /// Compares the SHA-256 hash of the presented token with the retained hash in constant time.
    /// </summary>
    private bool TokenMatches(byte[] tokenBytes)
    {
        var presented = SHA256.HashData(tokenBytes);
        try
        {
            return CryptographicOperations.FixedTimeEquals(presented, this.accessTokenHash!);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(presented);
        }
    }
}
