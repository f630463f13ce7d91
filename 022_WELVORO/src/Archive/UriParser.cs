/*
 * Validates URI strings passed in named parameters and throws ArgumentException, prefixed with the
 * parameter name, on failure. Both public methods first require a trimmed, absolute URI with no
 * user info and no fragment. Each then applies a scheme check in which the second scheme is
 * accepted only for loopback hosts.
 */
namespace Archive;

internal static class UriParser
{
    public static Uri ParseWebUri(string value, string parameterName)
    {
        var uri = ParseAbsoluteUri(value, parameterName);

        // Accepts https for any host, but plain http only when the host is loopback, such as
        // localhost.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            !(string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && uri.IsLoopback))
        {
            throw new ArgumentException(parameterName + Resources.Messages.fC(), parameterName);
        }

        return uri;
    }

    public static Uri ParseAllowedUri(string value, string parameterName)
    {
        var uri = ParseAbsoluteUri(value, parameterName);

        // Same rule as ParseWebUri, except that both scheme names are read from resource messages.
        if (!string.Equals(uri.Scheme, Resources.Messages.fc(), StringComparison.OrdinalIgnoreCase) &&
            !(string.Equals(uri.Scheme, Resources.Messages.fD(), StringComparison.OrdinalIgnoreCase) && uri.IsLoopback))
        {
            throw new ArgumentException(parameterName + Resources.Messages.fd(), parameterName);
        }

        return uri;
    }

    private static Uri ParseAbsoluteUri(string value, string parameterName)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            if (Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) &&
                string.IsNullOrEmpty(uri.UserInfo) &&
                string.IsNullOrEmpty(uri.Fragment))
            {
                return uri;
            }
        }

        throw new ArgumentException(parameterName + Resources.Messages.fE(), parameterName);
    }
}
