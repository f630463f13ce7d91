/*
 * Validates the Broker Manager listener settings once at startup, then applies them to Kestrel and
 * to each incoming request. Create checks the port, mode and bind address, builds the host and
 * origin allow-lists, and in TlsBearer mode loads the certificate and hashes the token file;
 * invalid values throw so the host cannot start. RejectAlternateListenerConfiguration is a
 * separate startup check against other listener arguments and keys. ConfigureKestrel binds from
 * the resolved address, port and certificate. IsHostAllowed, IsOriginAllowed and
 * TryAuthenticateBearer read the stored lists and hash, so they belong before Dispose, which
 * zeroes the hash and disposes the certificate.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Configuration;

namespace WELVORO.BrokerManager.Security;

/// <summary>
/// Canonical Broker Manager listener security boundary.
///
/// This class handles bind-address validation, TLS startup validation,
/// listener-security-mode resolution, host allow-list enforcement, origin
/// allow-list enforcement, and the bearer token check.
///
/// Dispose the instance when the host shuts down so the certificate and the
/// in-memory copy of the bearer-token hash are released.
/// </summary>
public sealed partial class BrokerManagerSecurityBoundary : IDisposable
{
    /// <summary>
    /// SHA-style digest of the bearer token produced by TlsServerCertificateLoader.HashToken; null
    /// means no token file was configured, which only happens in loopback mode and turns the bearer
    /// check off.
    /// </summary>
    private readonly byte[]? accessTokenHash;
    private readonly HashSet<string> allowedHosts;
    private readonly HashSet<string> allowedOrigins;
    /// <summary>
    /// Set by the first Dispose call so a second call does not zero the hash or dispose the
    /// certificate again.
    /// </summary>
    private bool disposed;

    private BrokerManagerSecurityBoundary(
        BrokerManagerListenerSecurityMode mode,
        int port,
        string bindAddress,
        IPAddress? parsedBindAddress,
        bool listenAnyIp,
        X509Certificate2? certificate,
        byte[]? accessTokenHash,
        IEnumerable<string> allowedHosts,
        IEnumerable<string> allowedOrigins)
    {
        this.Mode = mode;
        this.Port = port;
        this.BindAddress = bindAddress;
        this.ParsedBindAddress = parsedBindAddress;
        this.ListenAnyIp = listenAnyIp;
        this.Certificate = certificate;
        this.accessTokenHash = accessTokenHash;
        // Host matching ignores case, so "LOCALHOST:5000" and "localhost:5000" are one entry and a
        // request Host header of either form matches.
        this.allowedHosts = new HashSet<string>(allowedHosts, StringComparer.OrdinalIgnoreCase);
        this.allowedOrigins = new HashSet<string>(allowedOrigins, StringComparer.Ordinal);
    }

    /// <summary>Gets the resolved listener-security mode.</summary>
    public BrokerManagerListenerSecurityMode Mode { get; }

    /// <summary>Gets the TCP port the listener binds to.</summary>
    public int Port { get; }

    /// <summary>Gets the configured bind-address string (loopback, wildcard, or address).</summary>
    public string BindAddress { get; }

    /// <summary>Gets the parsed bind address, or null when <see cref="ListenAnyIp"/> is true.</summary>
    public IPAddress? ParsedBindAddress { get; }

    /// <summary>Gets a value indicating whether the listener binds to every IP address.</summary>
    public bool ListenAnyIp { get; }

    /// <summary>Gets the TLS certificate used in <see cref="BrokerManagerListenerSecurityMode.TlsBearer" /> mode, or null in loopback-only mode.</summary>
    public X509Certificate2? Certificate { get; }

    /// <summary>Gets the allowed Host authorities (case-insensitive).</summary>
    public IReadOnlyCollection<string> AllowedHosts => this.allowedHosts;

    /// <summary>Gets the allowed Origin values (case-sensitive, exact match).</summary>
    public IReadOnlyCollection<string> AllowedOrigins => this.allowedOrigins;

    /// <summary>Gets a value indicating whether TLS protection is required.</summary>
    public bool RequiresTls => this.Mode == BrokerManagerListenerSecurityMode.TlsBearer;

    /// <summary>Gets a value indicating whether the bearer token is required.</summary>
    public bool RequiresBearer => this.accessTokenHash != null;

    /// <summary>
    /// Constructs and validates the boundary from <paramref name="config"/>.
    /// Fail-closes on every recognised unsafe combination so Broker Manager
    /// cannot start in an unsafe mode.
    /// </summary>
    /// <param name="config">Configuration used to derive bind address, mode, allow-lists, and the TLS material.</param>
    /// <returns>The validated boundary instance.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="config"/> is null.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the configuration would expose Broker Manager in an unsafe mode.</exception>
    public static BrokerManagerSecurityBoundary Create(BrokerManagerConfiguration config)
    {
        ArgumentNullException.ThrowIfNull(config);

        if (config.HttpPort < 1 || config.HttpPort > IPEndPoint.MaxPort)
        {
            throw new InvalidOperationException(
                "BrokerManager:HttpPort is outside the legal TCP port range 1-65535.");
        }

        // A missing Security section is read as a default one, whose Mode must still pass
        // TryParseMode.
        var security = config.Security ?? new BrokerManagerSecurityConfiguration();

        if (!TryParseMode(security.Mode, out var mode))
        {
            throw new InvalidOperationException(
                "BrokerManager:Security:Mode is not a recognised listener-security mode. Expected '"
                + nameof(BrokerManagerListenerSecurityMode.LoopbackOnly)
                + "' (the default) or '"
                + nameof(BrokerManagerListenerSecurityMode.TlsBearer)
                + "'.");
        }

        var bindAddress = NormalizeBindAddress(config.BindAddress, "BrokerManager:BindAddress");
        var (parsedBindAddress, listenAnyIp) = ParseBindAddress(bindAddress);

        if (mode == BrokerManagerListenerSecurityMode.LoopbackOnly
            && (listenAnyIp || parsedBindAddress == null || !IPAddress.IsLoopback(parsedBindAddress)))
        {
            throw new InvalidOperationException(
                "BrokerManager:BindAddress is not a loopback address and BrokerManager:Security:Mode="
                + nameof(BrokerManagerListenerSecurityMode.LoopbackOnly)
                + " forbids any non-loopback exposure. Configure "
                + nameof(BrokerManagerListenerSecurityMode.TlsBearer)
                + " with the bearer-token file or restrict BindAddress to a loopback value.");
        }

        // Origins are validated before the mode branches, so a bad entry throws in either mode,
        // with mode-specific scheme and host rules applied inside NormalizeOrigins.
        var allowedOrigins = NormalizeOrigins(
            security.AllowedOrigins ?? new List<string>(),
            mode);

        var loopbackMode = mode == BrokerManagerListenerSecurityMode.LoopbackOnly;

        if (loopbackMode)
        {
            var fallback = new List<string>
            {
                BrokerManagerListenerSecurityDefaults.LoopbackLiteral,
                "localhost:" + config.HttpPort,
                IPAddress.Loopback.ToString(),
                IPAddress.Loopback + ":" + config.HttpPort,
                "[" + IPAddress.IPv6Loopback + "]",
                "[" + IPAddress.IPv6Loopback + "]:" + config.HttpPort,
            };

            if (parsedBindAddress != null)
            {
                var hostEntry = parsedBindAddress.AddressFamily == AddressFamily.InterNetworkV6
                    ? "[" + parsedBindAddress + "]"
                    : parsedBindAddress.ToString();
                fallback.Add(hostEntry);
                fallback.Add(hostEntry + ":" + config.HttpPort);
            }

            // In loopback mode the token is optional; it is read and hashed only when a token file
            // path is given, otherwise RequiresBearer stays false.
            byte[]? loopbackHash = null;

            if (!string.IsNullOrWhiteSpace(security.AccessTokenFilePath))
            {
                loopbackHash = TlsServerCertificateLoader.HashToken(
                    BearerTokenFile.Read(
                        security.AccessTokenFilePath,
                        "BrokerManager:Security:AccessTokenFilePath"));
            }

            // Loopback mode passes no certificate and a false listenAnyIp, since the check above
            // already rejected every wildcard bind address.
            return new BrokerManagerSecurityBoundary(
                mode,
                config.HttpPort,
                bindAddress,
                parsedBindAddress,
                false,
                null,
                loopbackHash,
                fallback,
                allowedOrigins);
        }

        var allowedHostsConfigured = security.AllowedHosts ?? new List<string>();
        var normalized = NormalizeHosts(allowedHostsConfigured);

        // TlsBearer mode needs an explicit Host allow-list because no fallback is built for it; an
        // empty or absent list throws here.
        if (normalized.Count == 0)
        {
            throw new InvalidOperationException(
                "BrokerManager:Security:AllowedHosts[] must list at least one host authority when BrokerManager:Security:Mode="
                + nameof(BrokerManagerListenerSecurityMode.TlsBearer)
                + ".");
        }

        // Ports are stripped and names deduplicated for the certificate check, so
        // "broker.example:8443" and "BROKER.example" both become one "broker.example" entry.
        var hosts = normalized.Select(host => HostString.FromUriComponent(host).Host).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Loads the server certificate and checks it against the host names for https; a missing
        // CertificatePath is passed on to the loader together with its configuration key name.
        var certificate = TlsServerCertificateLoader.LoadServerCertificate(
            security.CertificatePath!,
            "BrokerManager:Security:CertificatePath",
            security.CertificatePasswordFilePath,
            "BrokerManager:Security:CertificatePasswordFilePath",
            hosts,
            Uri.UriSchemeHttps);

        // Unlike loopback mode, the token file is read unconditionally here, so a TlsBearer
        // boundary always has a hash and always requires a bearer token.
        byte[]? hashed;
        try
        {
            hashed = TlsServerCertificateLoader.HashToken(
                BearerTokenFile.Read(
                    security.AccessTokenFilePath,
                    "BrokerManager:Security:AccessTokenFilePath"));
        }
        catch
        {
            // The certificate was already loaded, so it is disposed before the token-file failure
            // propagates, and the failed Create leaves no open certificate behind.
            certificate.Dispose();
            throw;
        }

        // The Host allow-list keeps the configured entries with their ports, so
        // "broker.example:8443" matches only a request Host of exactly that authority, ignoring
        // case.
        return new BrokerManagerSecurityBoundary(
            mode,
            config.HttpPort,
            bindAddress,
            parsedBindAddress,
            listenAnyIp,
            certificate,
            hashed,
            normalized,
            allowedOrigins);
    }

    /// <summary>
    /// Rejects non-blank configuration values and command-line arguments for
    /// the removed alternate listener settings so they cannot act as a
    /// cleartext fallback.
    /// </summary>
    public static void RejectAlternateListenerConfiguration(IConfiguration configuration, string[] args)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(args);

        // An argument matches when it equals a prefix or starts with the prefix plus "=", ignoring
        // case; "--DisableHttps" and "--https:port=443" both throw, while "--DisableHttpsX" does
        // not.
        var listenerArgumentPrefixes = new[]
        {
            "--DisableHttps",
            "--/60404/Https",
            "--https:port",
        };

        if (args.Any(
                argument => listenerArgumentPrefixes.Any(
                    prohibited => argument
                            .Equals(prohibited, StringComparison.OrdinalIgnoreCase)
                        || argument.StartsWith(
                            prohibited + "=",
                            StringComparison.OrdinalIgnoreCase))))
        {
            throw new InvalidOperationException(
                "BrokerManager no longer accepts cleartext or alternate HTTPS URL/certificate listener "
                + "arguments. Configure its TLS/loopback security boundary with "
                + "BrokerManager:Security:* instead.");
        }

        // A key counts only when its value is non-blank, so an empty string in configuration is
        // allowed.
        if (new[]
            {
                "BrokerManager:DisableHttps",
                "BrokerManager:60404/Https",
                "https:port",
            }.Any(key => !string.IsNullOrWhiteSpace(configuration[key])))
        {
            throw new InvalidOperationException(
                "BrokerManager no longer accepts cleartext or alternate HTTPS URL/certificate listener "
                + "configuration. Configure its TLS/loopback security boundary with "
                + "BrokerManager:Security:* instead.");
        }

        // A URLS section with child entries is rejected because those would define extra endpoints
        // beside the ones ConfigureKestrel declares.
        if (configuration.GetSection("URLS").GetChildren().Any())
        {
            throw new InvalidOperationException(
                "BrokerManager no longer accepts cleartext or alternate HTTPS URL/certificate listener "
                + "configuration. Configure its TLS/loopback security boundary with "
                + "BrokerManager:Security:* instead.");
        }
    }

    /// <summary>Configures Kestrel with the explicit listener security boundary.</summary>
    /// <param name="options">Kestrel server options to configure.</param>
    public void ConfigureKestrel(KestrelServerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Replaces Kestrel's configuration source with an empty one and no reload, so endpoints
        // from configuration are not loaded and only the Listen calls below define endpoints.
        options.Configure(new ConfigurationBuilder().Build(), false);

        if (this.RequiresTls)
        {
            // Certificate is non-null whenever Create chose TlsBearer, so this throw guards only a
            // boundary that was built some other way.
            var certificate = this.Certificate
                ?? throw new InvalidOperationException(
                    "BrokerManager TLS security boundary was not initialized.");

            // Protocols are limited to TLS 1.2 and TLS 1.3, so clients offering only older
            // versions fail the handshake.
            this.ListenKestrel(options, listen => listen.UseHttps(new HttpsConnectionAdapterOptions
            {
                ServerCertificate = certificate,
                SslProtocols = SslProtocols.Tls12
                    | SslProtocols.Tls13,
            }));
            // Returning here keeps the unencrypted ListenKestrel overload below from also binding
            // the port.
            return;
        }

        this.ListenKestrel(options);
    }

    private void ListenKestrel(KestrelServerOptions options)
    {
        // Wildcard binding takes priority; this branch is reached only in TlsBearer mode because
        // Create rejects wildcards in loopback mode.
        if (this.ListenAnyIp)
        {
            options.ListenAnyIP(this.Port);

            return;
        }

        // The loopback literal goes through ListenLocalhost, which binds both the IPv4 and IPv6
        // loopback addresses instead of the single parsed 127.0.0.1.
        if (string.Equals(this.BindAddress, BrokerManagerListenerSecurityDefaults.LoopbackLiteral, StringComparison.OrdinalIgnoreCase))
        {
            options.ListenLocalhost(this.Port);

            return;
        }

        options.Listen(this.ParsedBindAddress ?? throw new InvalidOperationException("Broker Manager bind address is not initialized."), this.Port);
    }

    /// <summary>
    /// Same branch order as the overload above, with the TLS setup callback applied to whichever
    /// endpoint is chosen.
    /// </summary>
    private void ListenKestrel(KestrelServerOptions options, System.Action<ListenOptions> configure)
    {
        if (this.ListenAnyIp)
        {
            options.ListenAnyIP(this.Port, configure);

            return;
        }

        if (string.Equals(this.BindAddress, BrokerManagerListenerSecurityDefaults.LoopbackLiteral, StringComparison.OrdinalIgnoreCase))
        {
            options.ListenLocalhost(this.Port, configure);

            return;
        }

        options.Listen(this.ParsedBindAddress ?? throw new InvalidOperationException("Broker Manager bind address is not initialized."), this.Port, configure);
    }

    /// <summary>Evaluates the host allow-list against the canonical allow-list.</summary>
    /// <param name="host">Host authority string from the incoming request, including the port when present.</param>
    /// <returns>True when the host is in the allow-list.</returns>
    public bool IsHostAllowed(HostString host)
    {
        // A request with no Host header is always refused.
        if (!host.HasValue)
        {
            return false;
        }

        // The full authority including any port is looked up, so "localhost" and "localhost:5000"
        // are separate entries; in loopback mode the fallback list holds both forms.
        return this.allowedHosts.Contains(host.Value!);
    }

    /// <summary>
    /// Evaluates the Origin allow-list. An absent origin is rejected. In
    /// loopback-only mode without configured origins a loopback origin is
    /// accepted.
    /// </summary>
    /// <param name="origin">Origin string from the incoming request, or null when absent.</param>
    /// <returns>True when the origin is permitted.</returns>
    public bool IsOriginAllowed(string? origin)
    {
        if (string.IsNullOrWhiteSpace(origin))
        {
            return false;
        }

        origin = origin.Trim();

        // In TlsBearer mode only listed origins pass; an empty list there refuses every origin.
        if (this.Mode == BrokerManagerListenerSecurityMode.TlsBearer)
        {
            return this.allowedOrigins.Contains(origin);
        }

        // In loopback mode a configured list replaces the generic rule, so only the listed
        // loopback origins pass.
        if (this.allowedOrigins.Count > 0)
        {
            return this.allowedOrigins.Contains(origin);
        }

        return IsLoopbackHost(origin);
    }

    /// <summary>
    /// Validates the single bearer header. Never accepts a token from a URL,
    /// cookie, or command-line argument.
    /// </summary>
    /// <param name="request">Incoming HTTP request.</param>
    /// <returns>True when the request is authenticated.</returns>
    public bool TryAuthenticateBearer(HttpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Only loopback mode without a token file reaches this, and every request passes.
        if (!this.RequiresBearer)
        {
            return true;
        }

        // In TlsBearer mode a bearer token is honoured only over HTTPS; in loopback mode the
        // optional token is checked on the loopback listener.
        if (this.RequiresTls && !request.IsHttps)
        {
            return false;
        }

        var headerValues = request.Headers.Authorization;

        // Zero headers or several Authorization headers fail, so a request cannot send one valid
        // and one invalid token.
        if (headerValues.Count != 1)
        {
            return false;
        }

        if (!AuthenticationHeaderValue.TryParse(headerValues[0], out var parsed))
        {
            return false;
        }

        // The scheme name compares without case, so "bearer" and "BEARER" are both accepted.
        if (!string.Equals(parsed.Scheme, BrokerManagerListenerSecurityDefaults.BearerScheme, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrEmpty(parsed.Parameter))
        {
            return false;
        }

        // Tokens holding whitespace or a comma are refused rather than cut into parts, so "abc
        // def" or "abc,def" never matches.
        if (parsed.Parameter.Any(char.IsWhiteSpace))
        {
            return false;
        }

        if (parsed.Parameter.Contains(',', StringComparison.Ordinal))
        {
            return false;
        }

        // The token is turned into UTF-8 bytes for the comparison in TokenMatches, and the finally
        // block zeroes that buffer whether the result is true, false or an exception.
        var tokenBytes = Encoding.UTF8.GetBytes(parsed.Parameter);
        try
        {
            return this.TokenMatches(tokenBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(tokenBytes);
        }
    }


    /// <summary>Releases the retained certificate and cleanses in-memory copies of the bearer-token hash.</summary>
    public void Dispose()
    {
        if (this.disposed)
        {
            return;
        }

        this.disposed = true;

        // Zeroing the hash in place means any later TryAuthenticateBearer call compares against
        // zeros.
        if (this.accessTokenHash != null)
        {
            CryptographicOperations.ZeroMemory(this.accessTokenHash);
        }

        this.Certificate?.Dispose();
    }

    internal static bool IsLoopbackHost(string host)
    {
        if (Uri.TryCreate(host, UriKind.Absolute, out var uri))
        {
            if (string.Equals(uri.Host, BrokerManagerListenerSecurityDefaults.LoopbackLiteral, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Uri.Host keeps brackets around IPv6 addresses, so "[::1]" is trimmed to "::1" before
            // parsing; a named host other than the loopback literal returns false.
            if (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var ip))
            {
                return IPAddress.IsLoopback(ip);
            }

            return false;
        }

        return false;
    }

    private static bool TryParseMode(string? mode, out BrokerManagerListenerSecurityMode parsed)
    {
        var stem = mode?.Trim();

        // Matching ignores surrounding whitespace and case, so " tlsbearer " resolves to
        // TlsBearer.
        if (string.Equals(stem, nameof(BrokerManagerListenerSecurityMode.LoopbackOnly), StringComparison.OrdinalIgnoreCase))
        {
            parsed = BrokerManagerListenerSecurityMode.LoopbackOnly;

            return true;
        }

        var mutant = mode?.Trim();

        if (string.Equals(mutant, nameof(BrokerManagerListenerSecurityMode.TlsBearer), StringComparison.OrdinalIgnoreCase))
        {
            parsed = BrokerManagerListenerSecurityMode.TlsBearer;

            return true;
        }

        // Null, blank or unknown values return false with parsed set to LoopbackOnly; Create turns
        // the false into an exception.
        parsed = BrokerManagerListenerSecurityMode.LoopbackOnly;

        return false;
    }

    internal static (IPAddress? Address, bool ListenAnyIp) ParseBindAddress(string value)
    {
        // "*" and "+" mean every interface and carry no parsed address.
        if (value == "*" || value == "+")
        {
            return (null, true);
        }

        if (string.Equals(value, BrokerManagerListenerSecurityDefaults.LoopbackLiteral, StringComparison.OrdinalIgnoreCase))
        {
            return (IPAddress.Loopback, false);
        }

        if (!IPAddress.TryParse(value, out var address))
        {
            throw new InvalidOperationException(
                "BrokerManager:BindAddress is not a recognised loopback, wildcard, or literal IP address.");
        }

        return (address, IPAddress.Any.Equals(address) || IPAddress.IPv6Any.Equals(address));
    }

    private static List<string> NormalizeOrigins(IEnumerable<string> values, BrokerManagerListenerSecurityMode mode)
    {
        var normalised = new List<string>();

        foreach (var value in values)
        {
            var trimmed = NormalizeBindAddress(value, "BrokerManager:Security:AllowedOrigins[]");
            var origin = trimmed.EndsWith("/", StringComparison.Ordinal)
                ? trimmed.Substring(0, trimmed.Length - 1)
                : trimmed;

            if (origin.Contains('*', StringComparison.Ordinal)
                || !Uri.TryCreate(origin, UriKind.Absolute, out var uri)
                || (uri.Scheme != "http" && uri.Scheme != "https")
                || string.IsNullOrWhiteSpace(uri.Host)
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Query)
                || !string.IsNullOrEmpty(uri.Fragment)
                || uri.AbsolutePath != "/")
            {
                throw new InvalidOperationException(
                    "BrokerManager:Security:AllowedOrigins[] entry '"
                    + value + "' is not a valid origin; entries must be absolute URL origins without credentials, path, query, fragment or wildcards.");
            }

            if (mode == BrokerManagerListenerSecurityMode.TlsBearer && uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException(
                    "BrokerManager:Security:AllowedOrigins[] entry '"
                    + value + "' must use the https scheme.");
            }

            if (mode == BrokerManagerListenerSecurityMode.LoopbackOnly && !IsLoopbackHost(origin))
            {
                throw new InvalidOperationException(
                    "BrokerManager:Security:AllowedOrigins[] entry '"
                    + value + "' must name a loopback host.");
            }

            // Duplicates are skipped case-sensitively, matching the Ordinal set the constructor
            // builds.
            if (normalised.Contains(origin, StringComparer.Ordinal))
            {
                continue;
            }

            normalised.Add(origin);
        }

        return normalised;
    }

    internal static List<string> NormalizeHosts(IEnumerable<string> values)
    {
        var normalised = new List<string>();

        foreach (var value in values)
        {
            var trimmed = NormalizeBindAddress(value, "BrokerManager:Security:AllowedHosts[]");
            // The entry is read as a Host header authority, so "broker.example:8443" and
            // "[::1]:5000" are valid forms.
            var host = HostString.FromUriComponent(trimmed);

            if (!host.HasValue
                || trimmed.Contains("://", StringComparison.Ordinal)
                || trimmed.Contains('?', StringComparison.Ordinal)
                || trimmed.Contains('#', StringComparison.Ordinal)
                || trimmed.Contains('/', StringComparison.Ordinal)
                || trimmed.Contains('*', StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "BrokerManager:Security:AllowedHosts[] entries must be host authorities without path, query string, URL fragment or wildcard characters. '"
                    + value + "' is not a valid host authority.");
            }

            // Duplicates ignore case, so "Broker.Example" after "broker.example" is dropped and
            // the first spelling is kept.
            if (normalised.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            normalised.Add(trimmed);
        }

        return normalised;
    }

    /// <summary>
    /// Shared by bind address, origin and host parsing: a null, empty or whitespace value throws
    /// naming the setting, and otherwise only surrounding whitespace is trimmed.
    /// </summary>
    private static string NormalizeBindAddress(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException(name + " must not be empty.");
        }

        return value.Trim();
    }

}
