/*
 * Builds a local API listener from configuration after rejecting any unsafe setting, in one of two
 * modes that Create picks from Api:Security:Mode. In ExternalHttp mode it accepts only loopback or
 * non-IP bind addresses and loopback origins, and it derives the allowed Host values itself; the
 * bearer token there is optional. In TlsBearer mode it requires an explicit host list, a PKCS#12
 * certificate read from an owner-only file that must pass key, usage, validity and SubjectAltName
 * checks, and a token file. ValidateConfigurationKeys separately rejects inline token values
 * passed on the command line or set in configuration.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Validation
{
    internal sealed partial class SecuredApiListener : System.IDisposable
    {
        private const int MaxCertificateBytes = 1048576;
        /// <summary>
        /// Size cap for each owner-only secret file read through Read, such as the certificate
        /// password file.
        /// </summary>
        private const int MaxSecretFileBytes = 4096;
        /// <summary>
        /// Null only in ExternalHttp mode when neither an inline token nor a token file path was
        /// supplied.
        /// </summary>
        private readonly byte[]? _accessToken;
        private readonly System.Collections.Generic.HashSet<string> _allowedHosts;
        private readonly System.Collections.Generic.HashSet<string> _allowedOrigins;
        private bool _disposed;
        private readonly WELVORO.Api.Security.ApiListenerSecurityMode _mode;
        private readonly int _port;
        private readonly string _bindAddress;
        private readonly System.Net.IPAddress? _address;
        /// <summary>
        /// Create passes true here only in TlsBearer mode, and only when the bind address was a
        /// wildcard; ExternalHttp always passes false.
        /// </summary>
        private readonly bool _listenAll;
        /// <summary>
        /// Null in ExternalHttp mode; in TlsBearer mode it holds the certificate that passed every
        /// check in LoadCertificate.
        /// </summary>
        private readonly System.Security.Cryptography.X509Certificates.X509Certificate2? _certificate;

        public static SecuredApiListener Create(WELVORO.Core.Configuration.ApiConfiguration apiConfig, string? localAccessToken = null)
        {
            System.ArgumentNullException.ThrowIfNull(apiConfig);
            if (apiConfig.HttpPort is < 1 or > 65535)
            {
                throw new System.InvalidOperationException("Api:HttpPort must be between 1 and 65535.");
            }

            WELVORO.Core.Configuration.ApiSecurityConfiguration security = apiConfig.Security ?? throw new System.InvalidOperationException("Api:Security must start the local mode-switchable listener.");
            if (!TryParseMode(security.Mode, out WELVORO.Api.Security.ApiListenerSecurityMode mode))
            {
                throw new System.InvalidOperationException("Api:Security:Mode must be ExternalHttp or TlsBearer.");
            }

            // For the ExternalHttp check, the parsed address or the wildcard flag is enough to
            // decide. A bind value that yields neither, such as a host name, passes that check.
            string address = From(apiConfig.BindAddress, "Api:BindAddress");
            (System.Net.IPAddress? addr, bool wildcard) = ParseAddress(address);
            if (mode == WELVORO.Api.Security.ApiListenerSecurityMode.ExternalHttp && (wildcard || addr != null && !System.Net.IPAddress.IsLoopback(addr)))
            {
                throw new System.InvalidOperationException("External HTTP mode must bind a specific host; wildcard bind addresses are not allowed.");
            }

            System.Collections.Generic.List<string> origins = ValidateListenerOrigins(security.AllowedOrigins ?? new System.Collections.Generic.List<string>(), mode);
            // An inline token is accepted only in ExternalHttp mode; in TlsBearer mode the token
            // must come from a file.
            if (localAccessToken != null && mode != WELVORO.Api.Security.ApiListenerSecurityMode.ExternalHttp)
            {
                throw new System.InvalidOperationException(Localization.Messages.cYK());
            }

            if (mode == WELVORO.Api.Security.ApiListenerSecurityMode.ExternalHttp)
            {
                // The Host allow-list is fixed to loopback names, both bare and with the
                // configured port appended, so ExternalHttp ignores Api:Security:AllowedHosts.
                System.Collections.Generic.List<string> hosts =
                [
                    "localhost",
                    $"{Localization.Messages.cYk()}{apiConfig.HttpPort}",
                    "127.0.0.1",
                    $"{Localization.Messages.cYl()}{apiConfig.HttpPort}",
                    "[::1]",
                    $"{Localization.Messages.cYm()}{apiConfig.HttpPort}"
                ];
                if (addr != null)
                {
                    string h = addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"[{addr}]" : addr.ToString();
                    hosts.Add(h);
                    hosts.Add($"{h}:{apiConfig.HttpPort}");
                }

                byte[]? accessToken = null;
                // An inline token takes precedence over AccessTokenFilePath. If neither is set,
                // accessToken stays null.
                if (localAccessToken != null)
                {
                    WELVORO.Core.Security.BearerTokenFile.Validate(localAccessToken, "Api:Security:LocalAccessToken");
                    accessToken = TokenBytes(localAccessToken);
                }
                else if (!string.IsNullOrWhiteSpace(security.AccessTokenFilePath))
                {
                    accessToken = TokenBytes(WELVORO.Core.Security.BearerTokenFile.Read(security.AccessTokenFilePath, "Api:Security:AccessTokenFilePath"));
                }

                return new SecuredApiListener(mode, apiConfig.HttpPort, address, addr, false, null, accessToken, hosts, origins);
            }

            // In TlsBearer mode, hosts come only from configuration, and an empty list stops
            // startup.
            System.Collections.Generic.List<string> allowedHosts = NormalizeHosts(security.AllowedHosts ?? new System.Collections.Generic.List<string>());
            if (allowedHosts.Count == 0)
            {
                throw new System.InvalidOperationException(Localization.Messages.cYO());
            }

            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate = LoadCertificate(security.CertificatePath, "Api:Security:CertificatePath", security.CertificatePasswordFilePath, "Api:Security:CertificatePasswordFilePath", allowedHosts, Localization.Messages.cYp());
            byte[] tokenBytes;
            // The certificate has already been loaded, so a failed token read disposes it before
            // rethrowing instead of leaving it undisposed.
            try
            {
                tokenBytes = TokenBytes(WELVORO.Core.Security.BearerTokenFile.Read(security.AccessTokenFilePath, "Api:Security:AccessTokenFilePath"));
            }
            catch
            {
                certificate.Dispose(); throw;
            }
            return new SecuredApiListener(mode, apiConfig.HttpPort, address, addr, wildcard, certificate, tokenBytes, allowedHosts, origins);
        }

        public static void ValidateConfigurationKeys(string[] args, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            System.ArgumentNullException.ThrowIfNull(args);
            System.ArgumentNullException.ThrowIfNull(configuration);
            // Matching is by prefix and ignores case, so both "--Api:Security:LocalAccessToken=x"
            // and any longer key that starts the same way are rejected before configuration is
            // bound.
            if (args.Any(a => a.StartsWith("--Api:Security:LocalAccessToken", System.StringComparison.OrdinalIgnoreCase) || a.StartsWith("--Welvoro:Api:Security:LocalAccessToken", System.StringComparison.OrdinalIgnoreCase)))
            {
                throw new System.InvalidOperationException(Localization.Messages.cYQ());
            }
            // Catches the token written as a nested object, which has child keys but no scalar
            // value for the loops below to see.
            if (configuration.GetSection("Api:Security:LocalAccessToken").GetChildren().Any()) throw new System.InvalidOperationException("Use Api:Security:AccessTokenFilePath, not the stale Api:Security:LocalAccessToken configuration object.");
            foreach (string key in new[] { "Api:Security:LocalAccessToken", "Welvoro:Api:Security:LocalAccessToken", Localization.Messages.cYR() })
            {
                if (!string.IsNullOrWhiteSpace(configuration[key])) throw new System.InvalidOperationException($"Remove {key}; inline token values are forbidden.");
            }
        }

        internal static System.Security.Cryptography.X509Certificates.X509Certificate2 LoadCertificate(string certificatePath, string certificatePathName, string certificatePasswordFilePath, string certificatePasswordFilePathName, System.Collections.Generic.IReadOnlyCollection<string> hosts, string configurationSource)
        {
            // The PKCS#12 bytes are capped at 1 MiB and are zeroed in the finally block, whether
            // or not loading succeeds.
            byte[] bytes = WELVORO.Core.Security.OwnerOnlySecretFile.ReadAllBytes(certificatePath, certificatePathName, 1024 * 1024);
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate;
            try
            {
                // Passes false so that a password may contain inner spaces; an empty value, a line
                // break or a NUL is still rejected.
                string password = Read(certificatePasswordFilePath, certificatePasswordFilePathName, false);
                // Windows and macOS use the default key set; other platforms load the private key
                // as ephemeral.
                System.Security.Cryptography.X509Certificates.X509KeyStorageFlags flags = System.OperatingSystem.IsWindows() || System.OperatingSystem.IsMacOS()
                    ? System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.DefaultKeySet
                    : System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet;
                certificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(bytes, password, flags);
            }
            catch (System.Exception ex) when (ex is System.Security.Cryptography.CryptographicException or System.IO.IOException)
            {
                throw new System.InvalidOperationException(configurationSource + Localization.Messages.cYt() + certificatePathName + Localization.Messages.Bc(), ex);
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            }
            // Each check from here on disposes the certificate before throwing, so a rejected
            // certificate is never left undisposed.
            if (!certificate.HasPrivateKey) { certificate.Dispose(); throw new System.InvalidOperationException($"{configurationSource}: listener certificate must include a private key."); }
            try { ValidatePublicKey(certificate); } catch { certificate.Dispose(); throw; }
            System.Security.Cryptography.X509Certificates.X509KeyUsageExtension? keyUsage = certificate.Extensions.OfType<System.Security.Cryptography.X509Certificates.X509KeyUsageExtension>().FirstOrDefault();
            // A certificate with no key usage extension is rejected, and one that has it must
            // include the DigitalSignature flag.
            if (keyUsage == null || (keyUsage.KeyUsages & System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.DigitalSignature) == 0) { certificate.Dispose(); throw new System.InvalidOperationException($"{configurationSource}: listener certificate must allow digital signature and key encipherment."); }
            System.DateTimeOffset now = System.DateTimeOffset.UtcNow; System.DateTime notBefore = certificate.NotBefore; System.DateTime notAfter = certificate.NotAfter;
            // Both bounds are converted to UTC before the comparison. A NotAfter exactly equal to
            // now counts as expired.
            if (notBefore.ToUniversalTime() > now || notAfter.ToUniversalTime() <= now) { certificate.Dispose(); throw new System.InvalidOperationException($"{configurationSource}: listener certificate is expired or not yet valid."); }
            System.Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension? eku = certificate.Extensions.OfType<System.Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension>().FirstOrDefault();
            // Requires an enhanced key usage extension that lists the TLS server authentication
            // OID; a certificate with no EKU extension at all is rejected.
            if (eku == null || !eku.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Any(o => o.Value == "1.3.6.1.5.5.7.3.1"))
            {
                certificate.Dispose(); throw new System.InvalidOperationException($"{configurationSource}: listener certificate must allow server authentication.");
            }
            try
            {
                foreach (string host in hosts)
                {
                    // HostString strips any port, so "api.internal:8443" is checked as
                    // "api.internal".
                    string name = Microsoft.AspNetCore.Http.HostString.FromUriComponent(host).Host;
                    // Both flags are false, so only an exact SubjectAltName entry matches:
                    // wildcard names and a fallback to the subject common name are not accepted.
                    if (!certificate.MatchesHostname(name, false, false))
                    {
                        throw new System.InvalidOperationException($"{configurationSource}: listener certificate must cover {name} in bounded SubjectAltNames.");
                    }
                }
            }
            catch
            {
                certificate.Dispose(); throw;
            }

            return certificate;
        }

        internal static void ValidatePublicKey(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            System.ArgumentNullException.ThrowIfNull(certificate);
            string? publicKeyOid = certificate.PublicKey.Oid?.Value;
            try
            {
                // The key algorithm is chosen by OID. The RSA branch requires at least 2048 bits,
                // the ECDSA branch requires one of three listed curves with a key size of at least
                // 256, and any other algorithm throws.
                if (publicKeyOid == Localization.Messages.cYY())
                {
                    using System.Security.Cryptography.RSA? rsa = certificate.GetRSAPublicKey();
                    if (rsa is null || rsa.KeySize < 2048) throw new System.InvalidOperationException("RSA listener certificate key must be at least 2048 bits.");
                }
                else if (publicKeyOid == Localization.Messages.cYZ())
                {
                    using System.Security.Cryptography.ECDsa? ec = certificate.GetECDsaPublicKey();
                    if (ec is null) throw new System.InvalidOperationException("ECDSA listener certificate does not expose an ECDsa public key.");
                    System.Security.Cryptography.ECParameters parameters = ec.ExportParameters(false);
                    string? curve = parameters.Curve.Oid.Value;
                    bool allowed = curve == Localization.Messages.cya() || curve == Localization.Messages.cyA() || curve == Localization.Messages.cyB();
                    if (!allowed || ec.KeySize < 256) throw new System.InvalidOperationException("ECDSA listener certificate key must be secp256r1/P-256 or larger.");
                }
                else
                {
                    throw new System.InvalidOperationException($"Unsupported listener certificate public key algorithm {publicKeyOid ?? "unknown"}; allowed: RSA, ECDSA P-256/P-384/P-521.");
                }
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                throw new System.InvalidOperationException("Listener certificate public key metadata could not be read.", ex);
            }
            string? signatureAlgOid = certificate.SignatureAlgorithm?.Value;
            bool strongSignature;
            // The signature algorithm must equal one of six OIDs. Any other value, including a
            // null algorithm, fails the check below.
            if (signatureAlgOid == Localization.Messages.cyd() || signatureAlgOid == Localization.Messages.cye() || signatureAlgOid == Localization.Messages.cyE() || signatureAlgOid == Localization.Messages.cyf() || signatureAlgOid == Localization.Messages.cyF() || signatureAlgOid == Localization.Messages.cyG())
            {
                strongSignature = true;
            }
            else
            {
                strongSignature = false;
            }
            if (!strongSignature) throw new System.InvalidOperationException($"Unsupported listener certificate signature algorithm {signatureAlgOid ?? "unknown"}; SHA-1 and weaker signatures are rejected.");
        }
        private static System.Collections.Generic.List<string> ValidateListenerOrigins(System.Collections.Generic.IEnumerable<string> values, WELVORO.Api.Security.ApiListenerSecurityMode mode)
        {
            System.Collections.Generic.List<string> result = new System.Collections.Generic.List<string>();
            foreach (string value in values)
            {
                string h = From(value, "Api:Security:AllowedHosts");
                if (h.EndsWith("/", System.StringComparison.Ordinal)) h = h.Substring(0, h.Length - 1);
                System.Uri? parsed = null;
                bool rejected = h.Contains('*', System.StringComparison.Ordinal) || !System.Uri.TryCreate(h, System.UriKind.Absolute, out parsed) || !string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Query) || !string.IsNullOrEmpty(parsed.Fragment) || string.IsNullOrWhiteSpace(parsed.Host) || parsed.AbsolutePath != "/";
                if (!rejected)
                {
                    string scheme = parsed!.Scheme;
                    // Only http and one scheme from Localization.Messages pass this scheme check;
                    // the mode check below narrows it further.
                    rejected = !(scheme == Localization.Messages.aVN() || scheme == "http");
                }
                if (rejected) throw new System.InvalidOperationException($"Unsafe Api:Security:AllowedOrigins entry: {value}");
                if (mode == WELVORO.Api.Security.ApiListenerSecurityMode.TlsBearer)
                {
                    if (parsed!.Scheme != System.Uri.UriSchemeHttps) throw new System.InvalidOperationException(Localization.Messages.cyJ() + value + Localization.Messages.cyK());
                }
                else if (mode == WELVORO.Api.Security.ApiListenerSecurityMode.ExternalHttp && !parsed!.IsLoopback)
                {
                    throw new System.InvalidOperationException(Localization.Messages.cyJ() + value + Localization.Messages.cyk());
                }
                // Duplicates are removed with ordinal comparison, so entries that differ only in
                // case are both kept.
                if (!result.Contains(h, System.StringComparer.Ordinal)) result.Add(h);
            }
            return result;
        }
        internal static System.Collections.Generic.List<string> NormalizeHosts(System.Collections.Generic.IEnumerable<string> values)
        {
            System.Collections.Generic.List<string> result = new System.Collections.Generic.List<string>();
            foreach (string value in values)
            {
                string host = From(value, Localization.Messages.cyL());
                // Each entry must be a bare host with an optional port: characters that would
                // start a path, query, fragment, wildcard or escape are rejected, as is any entry
                // HostString cannot parse.
                if (host.Contains('*', System.StringComparison.Ordinal) || host.Contains('/', System.StringComparison.Ordinal) || host.Contains('?', System.StringComparison.Ordinal) || host.Contains('#', System.StringComparison.Ordinal) || host.Contains("%", System.StringComparison.Ordinal) || !Microsoft.AspNetCore.Http.HostString.FromUriComponent(host).HasValue) throw new System.InvalidOperationException($"Unsafe Api:Security:AllowedHosts entry: {value}");
                // Duplicates are compared without case, and the first spelling is the one kept.
                // For example, "Api.Local" followed by "api.local" leaves only "Api.Local".
                if (!result.Contains(host, System.StringComparer.OrdinalIgnoreCase)) result.Add(host);
            }
            return result;
        }
        private static string Read(string? path, string name, bool rejectWhitespace = true)
        {
            string value = WELVORO.Core.Security.OwnerOnlySecretFile.ReadUtf8(path, name, MaxSecretFileBytes);
            // Exactly one trailing line ending is stripped. "secret\r\n" becomes "secret", but
            // "secret\n\n" keeps an inner newline and is rejected below.
            if (value.EndsWith("\r\n", System.StringComparison.Ordinal)) value = value.Substring(0, value.Length - 2);
            else if (value.EndsWith('\n')) value = value.Substring(0, value.Length - 1);
            // After trimming, an empty value or one containing CR, LF or NUL always throws.
            // Whitespace anywhere in the value throws only when rejectWhitespace is true, which is
            // the default.
            if (string.IsNullOrEmpty(value) || value.Contains('\r', System.StringComparison.Ordinal) || value.Contains('\n', System.StringComparison.Ordinal) || value.Contains('\0', System.StringComparison.Ordinal) || rejectWhitespace && value.Any(char.IsWhiteSpace)) throw new System.InvalidOperationException(name + Localization.Messages.cyN());
            return value;
        }
    }
}
