/*
 * Loads a PKCS#12 TLS server certificate from a size-limited secret file, opens it with a password
 * read from a second secret file, and then checks it step by step before returning it. The checks
 * run in this order: private key present, public key algorithm and size, signature algorithm, Key
 * Usage, Extended Key Usage, validity window, and every configured host name. The certificate is
 * disposed before each rejection, so the caller only receives and owns a certificate that passed
 * every check. The same single-line secret reader backs the password read, and a SHA-256 helper
 * hashes tokens while clearing the intermediate UTF-8 bytes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace WELVORO.Core.Security;

public static class TlsServerCertificateLoader
{
    /// <summary>
    /// Passed as the read limit for the certificate file: 1024 * 1024 = 1,048,576 bytes.
    /// </summary>
    public const int MaximumCertificateBytes = 1024 * 1024;
    private const int MaximumPasswordBytes = 4096;
    private const string ServerAuthenticationOid = "1.3.6.1.5.5.7.3.1";

    public static X509Certificate2 LoadServerCertificate(
        string certificatePath,
        string certificatePathSetting,
        string certificatePasswordFilePath,
        string certificatePasswordSetting,
        IReadOnlyCollection<string> allowedHostNames,
        string label)
    {
        ArgumentNullException.ThrowIfNull(allowedHostNames);
        X509Certificate2? certificate = null;
        // The raw file bytes are read before the try so the finally below can always clear this
        // buffer.
        var certificateBytes = OwnerOnlySecretFile.ReadAllBytes(
            certificatePath,
            certificatePathSetting,
            MaximumCertificateBytes);

        try
        {
            // Whitespace is allowed here because a PKCS#12 password may legitimately contain
            // spaces, unlike secrets read with the default setting.
            var password = ReadSingleLineSecret(
                certificatePasswordFilePath,
                certificatePasswordSetting,
                rejectWhitespace: false);
            // macOS and Windows use the default key set, while other platforms keep the private
            // key ephemeral in memory rather than persisting it.
            var keyStorageFlags = OperatingSystem.IsMacOS()
                ? X509KeyStorageFlags.DefaultKeySet
                : OperatingSystem.IsWindows()
                    ? X509KeyStorageFlags.DefaultKeySet
                    : X509KeyStorageFlags.EphemeralKeySet;
            certificate = X509CertificateLoader.LoadPkcs12(
                certificateBytes,
                password,
                keyStorageFlags);
        }
        catch (Exception exception) when (
            exception is CryptographicException
            or IOException)
        {
            // Only cryptographic and I/O failures are rewrapped, with a message that names the
            // setting but never the password.
            throw new InvalidOperationException(
                $"{label} TLS certificate {certificatePathSetting} could not be loaded with the configured password.",
                exception);
        }
        finally
        {
            // Runs on success and on failure, so the decoded PFX bytes do not stay in memory after
            // loading.
            CryptographicOperations.ZeroMemory(certificateBytes);
        }

        // The certificate is non-null here because every failure in the load block throws.
        if (!certificate.HasPrivateKey)
        {
            certificate.Dispose();
            throw new InvalidOperationException(
                $"{label} TLS certificate must include its PKCS#12 private key.");
        }

        try
        {
            ValidateCertificateCryptography(certificate, label);
        }
        catch
        {
            certificate.Dispose();
            throw;
        }

        var keyUsage = certificate.Extensions
            .OfType<X509KeyUsageExtension>()
            .FirstOrDefault();
        // A certificate with no Key Usage extension is rejected just like one whose Key Usage
        // lacks the digital signature bit.
        if (keyUsage is null
            || (keyUsage.KeyUsages & X509KeyUsageFlags.DigitalSignature) == 0)
        {
            certificate.Dispose();
            throw new InvalidOperationException(
                $"{label} TLS certificate Key Usage must allow digital signatures.");
        }

        var enhancedKeyUsage = certificate.Extensions
            .OfType<X509EnhancedKeyUsageExtension>()
            .FirstOrDefault();
        if (enhancedKeyUsage is null)
        {
            certificate.Dispose();
            throw new InvalidOperationException(
                $"{label} TLS certificate Extended Key Usage must include Server Authentication.");
        }

        var oidCollection = enhancedKeyUsage.EnhancedKeyUsages;
        var hasServerAuthentication = oidCollection
            .Cast<System.Security.Cryptography.Oid>()
            .Any(oid => string.Equals(
                oid.Value,
                ServerAuthenticationOid,
                StringComparison.Ordinal));
        if (!hasServerAuthentication)
        {
            certificate.Dispose();
            throw new InvalidOperationException(
                $"{label} TLS certificate Extended Key Usage must include Server Authentication.");
        }

        var utcNow = DateTimeOffset.UtcNow;
        // The window's end is exclusive, so a certificate whose NotAfter equals the current
        // instant is already rejected.
        if (certificate.NotBefore.ToUniversalTime() > utcNow
            || certificate.NotAfter.ToUniversalTime() <= utcNow)
        {
            certificate.Dispose();
            throw new InvalidOperationException(
                $"{label} TLS certificate is outside its validity window.");
        }

        try
        {
            // Every listed host must match, not just one; an empty collection skips this check
            // entirely.
            foreach (var allowedHostName in allowedHostNames)
            {
                // With both flags false, wildcard names and a Common Name fallback are not
                // accepted, so each host must appear literally in the certificate's subject
                // alternative names.
                if (!certificate.MatchesHostname(allowedHostName, false, false))
                {
                    throw new InvalidOperationException(
                        $"{label} TLS certificate does not match configured listener host name {allowedHostName}.");
                }
            }
        }
        catch
        {
            certificate.Dispose();
            throw;
        }

        return certificate;
    }

    public static void ValidateCertificateCryptography(
        X509Certificate2 certificate,
        string label = "Api")
    {
        ArgumentNullException.ThrowIfNull(certificate);
        // The OID is null-checked because the key algorithm may not be recognized, and the message
        // then reports it as unknown.
        var publicKeyAlgorithm = certificate.PublicKey.Oid?.Value;

        // Only CryptographicException is rewrapped here; the InvalidOperationExceptions thrown
        // inside the branches pass through unchanged.
        try
        {
            if (string.Equals(
                    publicKeyAlgorithm,
                    "1.2.840.113549.1.1.1",
                    StringComparison.Ordinal))
            {
                using var publicKey = certificate.GetRSAPublicKey();
                if (publicKey is null || publicKey.KeySize < 2048)
                {
                    throw new InvalidOperationException(
                        $"{label} TLS RSA certificate keys must be at least 2048 bits.");
                }
            }
            else if (string.Equals(
                         publicKeyAlgorithm,
                         "1.2.840.10045.2.1",
                         StringComparison.Ordinal))
            {
                using var publicKey = certificate.GetECDsaPublicKey()
                    ?? throw new InvalidOperationException(
                        $"{label} TLS ECDSA certificate does not expose a valid public key.");
                // Only the public parameters are exported, which is enough to read the named
                // curve.
                var parameters = publicKey.ExportParameters(false);
                var curveOid = parameters.Curve.Oid.Value;
                // Only the three named curves in the error message are accepted, and any key under
                // 256 bits is also refused.
                var supportedCurve = curveOid == "1.2.840.10045.3.1.7"
                    || curveOid == "1.3.132.0.34"
                    || curveOid == "1.3.132.0.35";
                if (!supportedCurve || publicKey.KeySize < 256)
                {
                    throw new InvalidOperationException(
                        $"{label} TLS ECDSA certificate must use a strong P-256, P-384, or P-521 key.");
                }
            }
            else
            {
                throw new InvalidOperationException(
                    $"{label} TLS certificate public key algorithm {publicKeyAlgorithm ?? "unknown"} is unsupported.");
            }
        }
        catch (CryptographicException exception)
        {
            throw new InvalidOperationException(
                $"{label} TLS certificate public key is invalid.",
                exception);
        }

        var signatureAlgorithm = certificate.SignatureAlgorithm?.Value;
        // Only the six listed signature OIDs are accepted, and any other value, including null, is
        // rejected.
        var acceptedSignatureAlgorithm = signatureAlgorithm switch
        {
            "1.2.840.113549.1.1.11" => true,
            "1.2.840.113549.1.1.12" => true,
            "1.2.840.113549.1.1.13" => true,
            "1.2.840.10045.4.3.2" => true,
            "1.2.840.10045.4.3.3" => true,
            "1.2.840.10045.4.3.4" => true,
            _ => false,
        };
        if (!acceptedSignatureAlgorithm)
        {
            throw new InvalidOperationException(
                $"{label} TLS certificate signature algorithm {signatureAlgorithm ?? "unknown"} is unsupported.");
        }
    }

    public static string ReadSingleLineSecret(
        string path,
        string settingName,
        bool rejectWhitespace = true)
    {
        var value = OwnerOnlySecretFile.ReadUtf8(path, settingName, MaximumPasswordBytes);
        // Exactly one trailing line terminator is removed, so "abc\r\n" becomes "abc", while
        // "abc\n\n" keeps one "\n" and fails the check below.
        if (value.EndsWith("\r\n", StringComparison.Ordinal))
        {
            value = value[..^2];
        }
        else if (value.EndsWith('\n'))
        {
            value = value[..^1];
        }

        // A file holding only a newline becomes empty after stripping and is rejected here.
        if (string.IsNullOrEmpty(value))
        {
            throw new InvalidOperationException(
                $"{settingName} must contain exactly one line of secret material.");
        }

        if (rejectWhitespace && value.Any(char.IsWhiteSpace))
        {
            throw new InvalidOperationException(
                $"{settingName} must contain exactly one line of secret material.");
        }

        // These checks still apply when whitespace is allowed, so a NUL, a stray CR or an embedded
        // line break always fails.
        if (value.Contains('\0', StringComparison.Ordinal)
            || value.Contains('\r', StringComparison.Ordinal)
            || value.Contains('\n', StringComparison.Ordinal))
        {
            // Each rejection uses the same message, so the error never reveals which part of the
            // secret was wrong.
            throw new InvalidOperationException(
                $"{settingName} must contain exactly one line of secret material.");
        }

        return value;
    }

    /// <summary>
    /// Returns the 32-byte SHA-256 digest of the token's UTF-8 encoding; an empty token still
    /// hashes normally.
    /// </summary>
    public static byte[] HashToken(string token)
    {
        ArgumentNullException.ThrowIfNull(token);
        var tokenBytes = Encoding.UTF8.GetBytes(token);
        try
        {
            return SHA256.HashData(tokenBytes);
        }
        finally
        {
            // Clears the temporary encoded copy of the token whether or not hashing succeeds.
            CryptographicOperations.ZeroMemory(tokenBytes);
        }
    }
}
