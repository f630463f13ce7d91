namespace Validation
{
    internal sealed partial class SecuredApiListener
    {
        private SecuredApiListener(WELVORO.Api.Security.ApiListenerSecurityMode mode, int port, string bindAddress, System.Net.IPAddress? address, bool listenAll,
            System.Security.Cryptography.X509Certificates.X509Certificate2? certificate, byte[]? accessToken,
            System.Collections.Generic.IEnumerable<string> allowedHosts, System.Collections.Generic.IEnumerable<string> allowedOrigins)
        {
            _mode = mode;
            _port = port;
            _bindAddress = bindAddress;
            _address = address;
            _listenAll = listenAll;
            _certificate = certificate;
            _accessToken = accessToken;
            _allowedHosts = new System.Collections.Generic.HashSet<string>(allowedHosts, System.StringComparer.OrdinalIgnoreCase);
            _allowedOrigins = new System.Collections.Generic.HashSet<string>(allowedOrigins, System.StringComparer.Ordinal);
        }

        public WELVORO.Api.Security.ApiListenerSecurityMode Mode => _mode;

        public int Port => _port;

        /// <summary>True when callers must present the listener's bearer token.</summary>
        public bool RequiresBearer => _accessToken is not null;

        /// <summary>A Host header this listener serves: the name with its port, or the bare name, ignoring case.</summary>
        public bool IsAllowedHost(Microsoft.AspNetCore.Http.HostString host) =>
            host.HasValue && (_allowedHosts.Contains(host.Value!) || _allowedHosts.Contains(host.Host));

        /// <summary>The desktop access token as a request presents it: equal to the listener's, compared in fixed time.</summary>
        public bool IsAccessToken(string? token) =>
            _accessToken is not null && token is not null
            && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(TokenBytes(token), _accessToken);

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _certificate?.Dispose();
            if (_accessToken is not null)
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(_accessToken);
        }

        private static bool TryParseMode(string? value, out WELVORO.Api.Security.ApiListenerSecurityMode mode) =>
            System.Enum.TryParse(value, true, out mode) && System.Enum.IsDefined(mode);

        /// <summary>The trimmed setting; a blank one stops startup, naming the setting.</summary>
        internal static string From(string? value, string name) =>
            string.IsNullOrWhiteSpace(value) ? throw new System.InvalidOperationException(name + " must be set.") : value.Trim();

        /// <summary>A wildcard (0.0.0.0, ::, *) gives (null, true); an IP literal gives it; a host name gives (null, false).</summary>
        internal static (System.Net.IPAddress? Address, bool Wildcard) ParseAddress(string address)
        {
            if (address is "*" or "0.0.0.0" or "::" or "[::]")
                return (null, true);
            return System.Net.IPAddress.TryParse(address.Trim('[', ']'), out var parsed) ? (parsed, false) : (null, false);
        }

        private static byte[] TokenBytes(string token) => System.Text.Encoding.ASCII.GetBytes(token);
    }
}
