/*
 * Helper members of the license service build the paths of cached license files under the local
 * application data folder and turn verification results into reason and message strings from the
 * string table. ResolveFailureReason picks one reason by checking failures in a fixed order, and
 * DescribeError maps those same reason values to descriptions, so the two must stay in step.
 * IsBuildIdentityValid reads a signed JSON envelope and checks its RSA signature through
 * VerifySignature, using configured public keys looked up by key id. Only after that does it
 * compare the decoded payload with the build snapshot.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Core.Configuration;
using WELVORO.Execution;
using Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    /// <summary>
    /// A null expected family counts as empty, so it matches only an empty client family, and case
    /// must match exactly, unlike MatchesOrBlank.
    /// </summary>
    internal static bool MatchesFamily(string? expectedFamily, string clientFamily)
    {
        return string.Equals(expectedFamily ?? string.Empty, clientFamily, StringComparison.Ordinal);
    }

    /// <summary>
    /// A blank expectation works as a wildcard and matches any actual value, null included;
    /// otherwise the comparison ignores case.
    /// </summary>
    private static bool MatchesOrBlank(string? expected, string? actual)
    {
        return string.IsNullOrWhiteSpace(expected) ||
               string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The configured cache folder sits under a string-table segment, and the license, key, state
    /// and lock paths below all share this directory.
    /// </summary>
    private string GetCacheDirectory()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.Text185(), licensingConfiguration.CacheFolder);
    }

    private string GetLicensePath()
    {
        return Path.Combine(GetCacheDirectory(), StringTable.Text186());
    }

    private string GetKeyPath()
    {
        return Path.Combine(GetCacheDirectory(), StringTable.Text187());
    }

    private string GetStatePath()
    {
        return Path.Combine(GetCacheDirectory(), StringTable.Text188());
    }

    private string GetLockPath()
    {
        return Path.Combine(GetCacheDirectory(), StringTable.Text189());
    }

    /// <summary>
    /// Only claims whose value is true are kept, and their names are sorted ignoring case, so the
    /// list order does not depend on how the claims enumerate.
    /// </summary>
    private static List<string> GetEnabledClaimNames(LicenseEntitlementPayload payload)
    {
        return payload.Claims
            .Where(claim => claim.Value)
            .Select(claim => claim.Key)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Signature, integrity and hardware failures take priority over server error codes, which take
    /// priority over the time checks. Expiry uses a strict greater-than, so at exactly ExpiresAtUtc
    /// the refresh check runs instead. Once refresh is due, unmet claims give the same reason
    /// string as expiry.
    /// </summary>
    private static string ResolveFailureReason(
        LicenseEntitlementPayload payload,
        bool signatureValid,
        bool integrityValid,
        bool buildIdentityValid,
        bool hardwareMatches,
        bool claimsSatisfied,
        string? errorCode,
        DateTime nowUtc)
    {
        if (!signatureValid)
            return StringTable.Text190();
        if (!integrityValid || !buildIdentityValid)
            return StringTable.Text191();
        if (!hardwareMatches)
            return StringTable.Text192();
        if (string.Equals(errorCode, StringTable.Text193(), StringComparison.OrdinalIgnoreCase))
            return StringTable.Text194();
        if (string.Equals(errorCode, StringTable.Text195(), StringComparison.OrdinalIgnoreCase))
            return StringTable.Text196();
        if (nowUtc < payload.NotBeforeUtc)
            return StringTable.Text139();
        if (nowUtc > payload.ExpiresAtUtc)
            return StringTable.Text197();
        if (nowUtc >= payload.RefreshRequiredAtUtc)
            return claimsSatisfied ? StringTable.Text198() : StringTable.Text197();
        return claimsSatisfied ? StringTable.Text172() : StringTable.Text199();
    }

    /// <summary>
    /// An unlicensed state is reported even if the other flags are also false; the caller's message
    /// comes back only when all three flags hold.
    /// </summary>
    private static string ResolveStatusMessage(string message, bool licensed, bool activated, bool current)
    {
        if (!licensed)
            return StringTable.Text200();
        if (!activated)
            return StringTable.Text201();
        if (!current)
            return StringTable.Text202();
        return message;
    }

    private static string DescribeError(string? reason, string? errorCode)
    {
        string description;
        // Reasons are compared by ordinal equality with the values ResolveFailureReason returns.
        // An unlisted reason gets a description built around the error code, or a generic one when
        // the code is blank.
        if (reason == StringTable.Text190())
            description = StringTable.Text203();
        else if (reason == StringTable.Text191())
            description = StringTable.Text204();
        else if (reason == StringTable.Text192())
            description = StringTable.Text205();
        else if (reason == StringTable.Text194())
            description = StringTable.Text206();
        else if (reason == StringTable.Text196())
            description = StringTable.Text207();
        else if (reason == StringTable.Text197())
            description = StringTable.Text208();
        else if (reason == StringTable.Text139())
            description = StringTable.Text209();
        else if (string.IsNullOrWhiteSpace(errorCode))
            description = StringTable.Text211();
        else
            description = StringTable.Text210() + errorCode + StringTable.Text34();
        return description;
    }

    private static string? NullIfBlank(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// A TaskCanceledException is retried only if the caller's token was not cancelled, so a
    /// timeout can be retried but a requested stop cannot.
    /// </summary>
    private static bool IsRetryable(Exception exception, CancellationToken cancellationToken)
    {
        if (exception is HttpRequestException)
            return true;
        if (exception is TaskCanceledException)
            return !cancellationToken.IsCancellationRequested;
        return false;
    }

    private bool IsBuildIdentityValid(string json, BuildIdentitySnapshot snapshot)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        // A missing property or an algorithm name that differs from the expected one rejects the
        // envelope before anything is decoded.
        if (!root.TryGetProperty(StringTable.Text212(), out JsonElement payloadElement) ||
            !root.TryGetProperty(StringTable.Text213(), out JsonElement signatureElement) ||
            !root.TryGetProperty(StringTable.Text214(), out JsonElement algorithmElement) ||
            !string.Equals(algorithmElement.GetString(), StringTable.Text46(), StringComparison.OrdinalIgnoreCase) ||
            !root.TryGetProperty(StringTable.Text215(), out JsonElement keyIdElement))
            return false;

        string? payload = payloadElement.GetString();
        string? signature = signatureElement.GetString();
        string? keyId = keyIdElement.GetString();
        if (string.IsNullOrWhiteSpace(payload) || string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(keyId))
            return false;

        // The signature covers the base64-decoded payload bytes, and the JSON is parsed only after
        // verification passes; malformed base64 or JSON throws here instead of returning false.
        byte[] payloadBytes = Convert.FromBase64String(payload);
        if (!VerifySignature(payloadBytes, Convert.FromBase64String(signature), keyId))
            return false;

        using JsonDocument payloadDocument = JsonDocument.Parse(payloadBytes);
        return MatchesBuildManifest(payloadDocument.RootElement, snapshot);
    }

    private bool VerifySignature(byte[] payload, byte[] signature, string keyId)
    {
        // Key ids must match exactly; an unknown id or empty key text fails without attempting
        // RSA.
        LicensingPublicKeyConfiguration? key = licensingConfiguration.PublicKeys
            .FirstOrDefault(candidate => string.Equals(candidate.KeyId, keyId, StringComparison.Ordinal));
        if (key == null || string.IsNullOrWhiteSpace(key.PublicKey))
            return false;

        try
        {
            using RSA rsa = RSA.Create();
            ImportPublicKey(rsa, key.PublicKey);
            // Verification uses SHA-256 with PKCS#1 v1.5 padding; exceptions from key import or
            // verification are logged with the key id and treated as a failed signature.
            return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, StringTable.Text216(), keyId);
            return false;
        }
    }
}
