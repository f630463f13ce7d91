using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Core.Security;

namespace WELVORO.CTrader.Api
{
    /// <summary>
    /// File-backed store for <see cref="CTraderSignInRequirement"/> markers, one
    /// per sign-in bundle. Files live in the cTrader application state directory
    /// as siblings of the credentials file.
    /// </summary>
    public static class CTraderSignInRegistry
    {
        /// <summary>
        /// The marker name is the credentials name with this suffix swapped for MarkerSuffix:
        /// "abc-credentials.json" maps to "abc-sign-in-required.json".
        /// </summary>
        private const string Suffix = "-credentials.json";
        private const string MarkerSuffix = "-sign-in-required.json";
        /// <summary>
        /// Read skips anything larger than 8 KiB, so an oversized file is never loaded into memory.
        /// </summary>
        private const int MaxMarkerFileBytes = 8 * 1024;
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>
        /// Raised after a marker is recorded (requirement non-null) or cleared
        /// (requirement null) so open UI can refresh without polling. Arguments
        /// are the bundle file name and the requirement at the time.
        /// </summary>
        public static event Action<string, CTraderSignInRequirement?>? Changed;

        internal static string Folder => CTraderApplicationCredentials.GetStateDirectory();

        /// <summary>
        /// SHA-256 prefix of the refresh token, for the rotation check. A refresh
        /// token is random text, so its hash is fine to store and log.
        /// </summary>
        public static string Fingerprint(string? refreshToken)
            => string.IsNullOrWhiteSpace(refreshToken)
                ? ""
                : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(refreshToken.Trim())))[..16].ToLowerInvariant();

        public static CTraderSignInRequirement Mark(string credentialsFileName, string? rejectedRefreshToken,
            long credentialCacheAccountId, string? credentialProfileId, long accountId, bool isDemo, string reason)
        {
            var requirement = new CTraderSignInRequirement
            {
                CredentialsFileName = credentialsFileName,
                CredentialCacheAccountId = credentialCacheAccountId,
                CredentialProfileId = string.IsNullOrWhiteSpace(credentialProfileId) ? null : credentialProfileId.Trim(),
                AccountId = accountId,
                IsDemo = isDemo,
                DetectedAtUtc = DateTime.UtcNow,
                Reason = reason,
                RefreshTokenFingerprint = Fingerprint(rejectedRefreshToken),
            };
            // Validates the name first, so a bad name throws ArgumentException before the
            // directory is created or anything is written.
            var path = ResolveCredentialsPath(credentialsFileName);

            SensitivePathPermissions.CreateDirectoryOwnerOnly(Folder);
            // The per-call GUID keeps concurrent Marks from sharing a temp file. The rename means
            // readers see the old marker or the new one, never half-written JSON.
            var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(requirement, Json), new UTF8Encoding(false));
                File.Move(temporaryPath, path, overwrite: true);
            }
            catch
            {
                // Removes the orphaned temp file, then rethrows the original error.
                TryDelete(temporaryPath);
                throw;
            }

            // Raised only once the file is in place. Handlers run synchronously on this thread, so
            // one that throws escapes Mark even though the marker was written.
            Changed?.Invoke(credentialsFileName, requirement);
            return requirement;
        }

        /// <summary>
        /// Blocks only while the stored fingerprint equals the current token's; otherwise returns
        /// null and leaves the file alone.
        /// </summary>
        public static CTraderSignInRequirement? FindBlocking(string credentialsFileName, string? currentRefreshToken)
        {
            var requirement = Read(credentialsFileName);
            if (requirement == null)
                return null;
            // Rotation check: if the secret store now holds a different refresh
            // token than the one that was rejected, the requirement is stale —
            // honouring it would discard a fresh 30-minute snapshot and force
            // interactive sign-ins forever after each one.
            return string.Equals(requirement.RefreshTokenFingerprint, Fingerprint(currentRefreshToken), StringComparison.Ordinal)
                ? requirement
                : null;
        }

        /// <summary>
        /// Returns null for a missing, oversized, unreadable or malformed file, and for JSON
        /// missing a required member. It also returns null when the stored name differs (ignoring
        /// case), so a file copied under another bundle's name is ignored.
        /// </summary>
        public static CTraderSignInRequirement? Read(string credentialsFileName)
        {
            var path = ResolveCredentialsPath(credentialsFileName);
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists || info.Length > MaxMarkerFileBytes)
                    return null;
                var requirement = JsonSerializer.Deserialize<CTraderSignInRequirement>(File.ReadAllText(path), Json);
                return requirement != null
                    && string.Equals(requirement.CredentialsFileName, credentialsFileName, StringComparison.OrdinalIgnoreCase)
                    ? requirement
                    : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return null;
            }
        }

        public static IReadOnlyList<CTraderSignInRequirement> List()
        {
            if (!Directory.Exists(Folder))
                return Array.Empty<CTraderSignInRequirement>();
            // Maps each marker file back to its credentials name, drops those Read rejects, and
            // sorts by CredentialCacheAccountId.
            return Directory.EnumerateFiles(Folder, $"*{MarkerSuffix}")
                .Select(p => Path.GetFileName(p))
                .Select(f => f[..^MarkerSuffix.Length] + Suffix)
                .Select(Read)
                .OfType<CTraderSignInRequirement>()
                .OrderBy(r => r.CredentialCacheAccountId)
                .ToList();
        }

        /// <summary>Clears the requirement for one bundle (after a successful interactive sign-in).</summary>
        public static void Clear(string credentialsFileName)
        {
            var path = ResolveCredentialsPath(credentialsFileName);
            // Checked before deleting so Changed fires only when a marker was actually there.
            var existed = File.Exists(path);
            TryDelete(path);
            if (existed && Changed is { } changed)
                changed(credentialsFileName, null);
        }

        /// <summary>Clears every requirement matching the predicate — e.g. all markers for one user id.</summary>
        public static void ClearWhere(Func<CTraderSignInRequirement, bool> predicate)
        {
            ArgumentNullException.ThrowIfNull(predicate);
            // List materialises its result first, so deleting files during the loop does not
            // disturb enumeration.
            foreach (var requirement in List())
            {
                if (predicate(requirement))
                    Clear(requirement.CredentialsFileName);
            }
        }

        internal static string ResolveCredentialsPath(string credentialsFileName)
        {
            // Requiring the suffix and forbidding either separator keeps the marker path a direct
            // child of Folder.
            if (!credentialsFileName.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase)
                || credentialsFileName.Contains(Path.DirectorySeparatorChar)
                || credentialsFileName.Contains(Path.AltDirectorySeparatorChar))
                throw new ArgumentException($"Unexpected credentials file name {credentialsFileName}.", nameof(credentialsFileName));
            return Path.Combine(Folder, credentialsFileName[..^Suffix.Length] + MarkerSuffix);
        }

        private static void TryDelete(string path)
        {
            // A missing file is not an error here; IO and access failures are swallowed so cleanup
            // never masks the caller's own outcome.
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
