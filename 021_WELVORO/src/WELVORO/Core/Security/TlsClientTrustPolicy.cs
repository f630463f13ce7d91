/*
 * Builds a server-certificate check for TLS clients from two optional settings, a CA certificate
 * file and a pinned thumbprint. CreateOrNull checks both settings before it returns, so a
 * malformed thumbprint, a missing file or a file that is not a certificate throws when the policy
 * is created, not during a handshake. CreateValidationCallback gives back a delegate that runs
 * IsTrusted on each handshake against the stored CA and thumbprint.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WELVORO.Core.Security;

/// <summary>
/// Server certificate trust for a TLS client: a configured CA certificate that the server's chain
/// must end in, a pinned certificate thumbprint (SHA-1 or SHA-256, hex), or both.
/// </summary>
public sealed class TlsClientTrustPolicy
{
    private readonly X509Certificate2? _caCertificate;
    private readonly string? _thumbprint;

    private TlsClientTrustPolicy(X509Certificate2? caCertificate, string? thumbprint)
    {
        _caCertificate = caCertificate;
        _thumbprint = thumbprint;
    }

    /// <summary>Null when neither a CA certificate path nor a thumbprint is configured.</summary>
    public static TlsClientTrustPolicy? CreateOrNull(
        string? caCertificatePath,
        string caCertificatePathSetting,
        string? thumbprint,
        string thumbprintSetting)
    {
        bool hasCa = !string.IsNullOrWhiteSpace(caCertificatePath);
        bool hasThumbprint = !string.IsNullOrWhiteSpace(thumbprint);
        if (!hasCa && !hasThumbprint)
        {
            return null;
        }

        string? normalizedThumbprint = null;
        if (hasThumbprint)
        {
            // Colons, spaces and hyphens are removed and letters are upper-cased, so "ab:cd-…" and
            // "ABCD…" normalise to the same value. A SHA-1 thumbprint is 40 hex digits and a
            // SHA-256 thumbprint is 64.
            normalizedThumbprint = new string(thumbprint!.Where(c => c is not (':' or ' ' or '-')).ToArray()).ToUpperInvariant();
            if (normalizedThumbprint.Length is not (40 or 64) || !normalizedThumbprint.All(Uri.IsHexDigit))
            {
                throw new InvalidOperationException($"{thumbprintSetting} must be a SHA-1 or SHA-256 certificate thumbprint in hex.");
            }
        }

        X509Certificate2? caCertificate = null;
        if (hasCa)
        {
            // A relative path resolves against the process's current directory, and the resolved
            // path is what the error messages show.
            string fullPath = Path.GetFullPath(caCertificatePath!);
            if (!File.Exists(fullPath))
            {
                throw new InvalidOperationException($"{caCertificatePathSetting} file '{fullPath}' does not exist.");
            }

            try
            {
                caCertificate = X509CertificateLoader.LoadCertificateFromFile(fullPath);
            }
            catch (CryptographicException exception)
            {
                // Only a CryptographicException is rewrapped as a configuration error; other
                // failures, such as an I/O error while reading, propagate unchanged.
                throw new InvalidOperationException($"{caCertificatePathSetting} file '{fullPath}' is not a certificate.", exception);
            }
        }

        return new TlsClientTrustPolicy(caCertificate, normalizedThumbprint);
    }

    public RemoteCertificateValidationCallback CreateValidationCallback() =>
        (_, certificate, _, errors) => IsTrusted(certificate, errors);

    private bool IsTrusted(X509Certificate? certificate, SslPolicyErrors errors)
    {
        // Any error other than a chain error, such as a missing certificate or a name mismatch,
        // rejects the certificate at once. Chain errors alone are left to the pin and CA checks
        // below.
        if (certificate is null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None)
        {
            return false;
        }

        // The server certificate is reloaded from its raw bytes so that Thumbprint and
        // GetCertHashString are available; the using declaration disposes it when the method
        // returns.
        using var server = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
        if (_thumbprint is not null)
        {
            // The stored thumbprint's length chooses the hash: 40 characters compares the SHA-1
            // thumbprint, and any other length (64, after validation) compares the SHA-256 hash.
            string actual = _thumbprint.Length == 40
                ? server.Thumbprint
                : server.GetCertHashString(HashAlgorithmName.SHA256);
            if (!string.Equals(actual, _thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // With neither a CA nor a pin configured, the result falls back to the platform's own
        // verdict, which trusts the certificate only when errors is None.
        if (_caCertificate is null)
        {
            // A pinned certificate is trusted by its thumbprint, even when it is self-signed.
            return _thumbprint is not null || errors == SslPolicyErrors.None;
        }

        using var chain = new X509Chain();
        // CustomRootTrust makes the configured CA the only root, so a chain the system store would
        // accept fails unless it ends in this CA. NoCheck means Build never looks up revocation.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(_caCertificate);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(server);
    }
}
