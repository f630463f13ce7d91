/*
 * Creates license key pairs, signs with them and verifies signatures for two schemes: Ed25519
 * through BouncyCastle, and RSA with SHA-256 and PKCS#1 v1.5 padding through .NET's RSA type. Each
 * public method picks the scheme with a case-insensitive match on "Ed25519". Any other algorithm
 * string, including null, takes the RSA path. Ed25519 keys travel as Base64 of the raw key bytes,
 * and RSA keys as PEM text from GenerateKeyPair. The import helper also accepts bare Base64
 * SubjectPublicKeyInfo.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace WELVORO.Licensing.Client;

public static class LicenseSigning
{
    /// <summary>
    /// NormalizeAlgorithm returns these canonical names, and every comparison against
    /// Ed25519Algorithm ignores case.
    /// </summary>
    public const string Ed25519Algorithm = "Ed25519";
    public const string RsaSha256Algorithm = "RSA-SHA256";

    public static (string PrivateKey, string PublicKey) GenerateKeyPair(string algorithm)
    {
        if (string.Equals(algorithm, Ed25519Algorithm, StringComparison.OrdinalIgnoreCase))
        {
            // The private key is drawn from a fresh SecureRandom and the public key is derived
            // from it, so the two returned strings always belong together.
            var privateKey = new Ed25519PrivateKeyParameters(new SecureRandom());
            var publicKey = privateKey.GeneratePublicKey();
            return (Convert.ToBase64String(privateKey.GetEncoded()), Convert.ToBase64String(publicKey.GetEncoded()));
        }

        // RSA keys use the 2048-bit size from RequiredRsaKeySize. The private key is exported as
        // PKCS#8 PEM and the public key as SubjectPublicKeyInfo PEM, which ImportPublicKey reads
        // back through its PEM branch.
        using var rsa = RSA.Create(RequiredRsaKeySize);
        return (PemKey("PRIVATE KEY", rsa.ExportPkcs8PrivateKey()), PemKey("PUBLIC KEY", rsa.ExportSubjectPublicKeyInfo()));
    }

    public static byte[] SignData(string algorithm, string privateKey, byte[] payload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKey);
        ArgumentNullException.ThrowIfNull(payload);
        if (string.Equals(algorithm, Ed25519Algorithm, StringComparison.OrdinalIgnoreCase))
        {
            // Surrounding whitespace is trimmed before decoding. Text that isn't Base64 throws
            // FormatException to the caller, since SignData catches nothing.
            var privateKeyBytes = Convert.FromBase64String(privateKey.Trim());
            var signer = new Ed25519Signer();
            signer.Init(true, new Ed25519PrivateKeyParameters(privateKeyBytes, 0));
            signer.BlockUpdate(payload, 0, payload.Length);
            return signer.GenerateSignature();
        }

        using var rsa = RSA.Create();
        ImportPublicKey(rsa, privateKey);
        return rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public static bool VerifyData(string algorithm, string publicKey, byte[] payload, byte[] signature)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKey);
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(signature);
        if (string.Equals(algorithm, Ed25519Algorithm, StringComparison.OrdinalIgnoreCase))
        {
            // Only malformed Base64 is turned into false here; any other exception raised while
            // building the key or verifying propagates.
            try
            {
                var publicKeyBytes = Convert.FromBase64String(publicKey.Trim());
                var verifier = new Ed25519Signer();
                verifier.Init(false, new Ed25519PublicKeyParameters(publicKeyBytes, 0));
                verifier.BlockUpdate(payload, 0, payload.Length);
                return verifier.VerifySignature(signature);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // In the RSA path only CryptographicException becomes false. A FormatException from
        // decoding bare Base64 still propagates.
        try
        {
            using var rsa = RSA.Create();
            ImportPublicKey(rsa, publicKey);
            return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// For example, "ed25519" gives "Ed25519", while "RSA", "" or null all give "RSA-SHA256".
    /// </summary>
    public static string NormalizeAlgorithm(string algorithm) => string.Equals(algorithm, Ed25519Algorithm, StringComparison.OrdinalIgnoreCase) ? Ed25519Algorithm : RsaSha256Algorithm;

    private const int RequiredRsaKeySize = 2048;

    private static void ImportPublicKey(RSA rsa, string publicKey)
    {
        var text = publicKey.Trim();
        // PEM text is recognised by its BEGIN marker, and anything else must be Base64 of DER
        // SubjectPublicKeyInfo.
        if (text.StartsWith("-----BEGIN", StringComparison.Ordinal))
        {
            rsa.ImportFromPem(text.AsSpan());
            return;
        }

        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(text), out _);
    }

    private static string PemKey(string type, byte[] encoded)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"-----BEGIN {type}-----");
        var encodedText = Convert.ToBase64String(encoded);
        // Wraps the Base64 body at 64 characters per line, so a 100-character body gives lines of
        // 64 and 36. Every line, the markers included, ends with Environment.NewLine.
        for (var i = 0; i < encodedText.Length; i += 64)
        {
            builder.AppendLine(encodedText.Substring(i, Math.Min(64, encodedText.Length - i)));
        }

        builder.AppendLine($"-----END {type}-----");
        return builder.ToString();
    }
}
