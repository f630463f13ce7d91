/*
 * Tracks whether the user must accept a risk notice, exposes that state and a change event, and
 * provides helpers for build-manifest checks, license path resolution, status responses and cache
 * files. Notice state lives in latestNotice, noticeLoaded, acceptedHash, cacheKey and the
 * caseInsensitiveKeys set, all guarded by noticeLock. ApplyNoticeSummary, RecordAcceptance and
 * UpdateAcceptanceCache each compare NeedsRiskNotice before and after their change, then raise
 * RiskNoticeStateChanged outside the lock. UpdateAcceptanceCache wipes all notice state whenever
 * the identity-derived key changes, so later summaries and acceptances start from scratch.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core;
using WELVORO.Execution;
using Localization;

namespace WELVORO.Licensing.Client
{
    public sealed partial class NativeLicenseService
    {
        public event Action? RiskNoticeStateChanged
        {
            // Lock-free subscribe: builds the combined delegate from a snapshot and retries if
            // another thread replaced the field before the swap, so concurrent adds are not lost.
            add
            {
                Action? before;
                Action? combined;
                do
                {
                    before = riskNoticeStateChanged;
                    combined = (Action?)Delegate.Combine(before, value);
                }
                while (Interlocked.CompareExchange(ref riskNoticeStateChanged, combined, before) != before);
            }
            // Same compare-and-swap retry as add, so a concurrent add or remove is not
            // overwritten.
            remove
            {
                Action? before;
                Action? removed;
                do
                {
                    before = riskNoticeStateChanged;
                    removed = (Action?)Delegate.Remove(before, value);
                }
                while (Interlocked.CompareExchange(ref riskNoticeStateChanged, removed, before) != before);
            }
        }

        public bool RiskNoticeAcceptanceRequired
        {
            get
            {
                // NeedsRiskNotice reads several fields that the mutators change together, so it is
                // read under the same lock to see a consistent set.
                lock (noticeLock)
                {
                    return NeedsRiskNotice();
                }
            }
        }

        public Task<string?> GetInstallationIdForDiagnosticsAsync(CancellationToken cancellationToken = default)
        {
            return EnsureInstallationIdAsync(cancellationToken);
        }

        public Task<RiskNoticeResponse> GetRiskNoticeAsync(CancellationToken cancellationToken = default)
        {
            // Notice retrieval and acceptance both go through RunLicenseOperationAsync together
            // with the caller's token.
            return RunLicenseOperationAsync<RiskNoticeResponse>(() => PrepareRiskNoticeAsync(cancellationToken), cancellationToken);
        }

        public Task<RiskNoticeAcceptResponse> AcceptRiskNoticeAsync(RiskNoticeAcceptRequest request, CancellationToken cancellationToken = default)
        {
            return RunLicenseOperationAsync<RiskNoticeAcceptResponse>(() => AcceptRiskNoticeCoreAsync(request, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Finds manifest entries whose name matches the file name (not the full path) of the host,
        /// managed assembly and DLL, comparing case-insensitively, and requires all three hashes to
        /// match the snapshot. A missing array property gives false; when several entries share a
        /// name, the last one wins. A file with no entry keeps a null hash and matches only if the
        /// snapshot hash is also null.
        /// </summary>
        private static bool MatchesBuildManifest(JsonElement manifest, BuildIdentitySnapshot identity)
        {
            if (!manifest.TryGetProperty(StringTable.Text217(), out JsonElement files) || files.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            string? hostHash = null;
            string? managedHash = null;
            string? dllHash = null;
            foreach (JsonElement file in files.EnumerateArray())
            {
                string? name = file.TryGetProperty(StringTable.Text218(), out JsonElement nameElement) ? nameElement.GetString() : null;
                string? hash = file.TryGetProperty(StringTable.Text219(), out JsonElement hashElement) ? hashElement.GetString() : null;
                if (string.Equals(name, Path.GetFileName(identity.HostPath), StringComparison.OrdinalIgnoreCase))
                {
                    hostHash = hash;
                }

                if (string.Equals(name, Path.GetFileName(identity.ManagedAssemblyPath), StringComparison.OrdinalIgnoreCase))
                {
                    managedHash = hash;
                }

                if (string.Equals(name, Path.GetFileName(identity.DllPath), StringComparison.OrdinalIgnoreCase))
                {
                    dllHash = hash;
                }
            }

            return string.Equals(hostHash, identity.HostFileHash, StringComparison.OrdinalIgnoreCase)
                && string.Equals(managedHash, identity.ManagedAssemblyFileHash, StringComparison.OrdinalIgnoreCase)
                && string.Equals(dllHash, identity.DllFileHash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers the entry assembly's Location; when that is blank, as in single-file hosting, it
        /// probes the base directory for the assembly name with each of two suffixes in turn, and
        /// otherwise returns the fallback.
        /// </summary>
        private static string ResolveLicensePath(Assembly? entryAssembly, string fallback)
        {
            if (entryAssembly == null)
            {
                return fallback;
            }

            string location = entryAssembly.Location;
            if (!string.IsNullOrWhiteSpace(location))
            {
                return location;
            }

            string? assemblyName = entryAssembly.GetName().Name;
            if (string.IsNullOrWhiteSpace(assemblyName))
            {
                return fallback;
            }

            string nativeCandidate = Path.Combine(AppContext.BaseDirectory, assemblyName + StringTable.Text220());
            if (File.Exists(nativeCandidate))
            {
                return nativeCandidate;
            }

            string dllCandidate = Path.Combine(AppContext.BaseDirectory, assemblyName + StringTable.Text221());
            return File.Exists(dllCandidate) ? dllCandidate : fallback;
        }

        private static bool IsOverrideAllowed()
        {
            return false;
        }

        private static NativeMachineFingerprint ToMachineFingerprint(WELVORO.Engine.Native.NativeMachineFingerprint nativeFingerprint)
        {
            return new NativeMachineFingerprint
            {
                MachineGuidHash = nativeFingerprint.MachineGuidHash,
                SmbiosUuidHash = nativeFingerprint.SmbiosUuidHash,
                SystemDriveHash = nativeFingerprint.SystemDriveHash
            };
        }

        /// <summary>
        /// An empty key list counts as not entitled; every key must be present and set to true, so
        /// a claim stored as false fails the same way as a missing one.
        /// </summary>
        private static bool HasAllClaims(LicenseEntitlementPayload payload, params string[] claimKeys)
        {
            if (claimKeys.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < claimKeys.Length; i++)
            {
                if (!payload.Claims.TryGetValue(claimKeys[i], out bool enabled) || !enabled)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Always describes an enabled but invalid, non-offline license; the detail is appended to
        /// the message after a separator only when it is not blank.
        /// </summary>
        private static NativeLicenseStatusResponse BuildStatusResponse(string message, bool activated, string keyId, string detail)
        {
            return new NativeLicenseStatusResponse
            {
                Enabled = true,
                Activated = activated,
                Valid = false,
                OfflineAllowed = false,
                DeveloperOverrideActive = false,
                Status = StringTable.Text222(),
                IntegrityStatus = StringTable.Text199(),
                KeyId = keyId,
                ErrorCode = StringTable.Text223(),
                Error = string.IsNullOrWhiteSpace(detail) ? message : message + StringTable.Text125() + detail
            };
        }

        private static void DeleteIfExists(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Summaries without a hash are ignored. With onlyIfEmpty, an existing notice is kept, so a
        /// summary from a secondary source cannot replace one already loaded.
        /// </summary>
        internal void ApplyNoticeSummary(LicenseNoticeSummaryApi? notice, bool onlyIfEmpty = false)
        {
            if (notice == null || string.IsNullOrWhiteSpace(notice.Sha256))
            {
                return;
            }

            bool changed = false;
            lock (noticeLock)
            {
                if (onlyIfEmpty && latestNotice != null)
                {
                    return;
                }

                bool before = NeedsRiskNotice();
                string? previousHash = latestNotice?.Sha256;
                latestNotice = notice;
                // On the first summary after a reset, an unaccepted notice's hash goes into
                // acceptedHash, which NeedsRiskNotice then uses to require non-enforced notices
                // carrying that same hash.
                if (!noticeLoaded)
                {
                    noticeLoaded = true;
                    if (!IsNoticeAccepted(notice))
                    {
                        acceptedHash = notice.Sha256;
                    }
                }

                bool after = NeedsRiskNotice();
                // A new hash raises the event even when the required flag stays the same, so
                // listeners can reload the notice text.
                changed = before != after || !string.Equals(previousHash, notice.Sha256, StringComparison.OrdinalIgnoreCase);
            }

            // The event is raised after leaving the lock so handlers can read
            // RiskNoticeAcceptanceRequired without blocking on noticeLock.
            if (changed)
            {
                riskNoticeStateChanged?.Invoke();
            }
        }

        /// <summary>
        /// Acceptances are held in the set, so a repeated hash is harmless; the event fires only
        /// when adding it changes whether acceptance is required.
        /// </summary>
        private void RecordAcceptance(string noticeHash)
        {
            bool changed = false;
            lock (noticeLock)
            {
                bool before = NeedsRiskNotice();
                caseInsensitiveKeys.Add(noticeHash);
                bool after = NeedsRiskNotice();
                changed = before != after;
            }

            if (changed)
            {
                riskNoticeStateChanged?.Invoke();
            }
        }

        /// <summary>
        /// Must be called with noticeLock held. No notice or an accepted one means nothing is
        /// required; a notice whose Enforcement equals the table value is always required; any
        /// other notice is required only if its hash equals acceptedHash.
        /// </summary>
        private bool NeedsRiskNotice()
        {
            LicenseNoticeSummaryApi? notice = latestNotice;
            if (notice == null)
            {
                return false;
            }

            if (IsNoticeAccepted(notice))
            {
                return false;
            }

            if (string.Equals(notice.Enforcement, StringTable.Text224(), StringComparison.Ordinal))
            {
                return true;
            }

            return string.Equals(acceptedHash, notice.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Either the server flag or a locally recorded hash counts as acceptance, so an acceptance
        /// is honoured before the server reflects it.
        /// </summary>
        private bool IsNoticeAccepted(LicenseNoticeSummaryApi notice)
        {
            if (notice.CurrentAccepted)
            {
                return true;
            }

            return caseInsensitiveKeys.Contains(notice.Sha256);
        }

        /// <summary>
        /// A missing, unreadable or malformed queue file counts as zero queued acceptances instead
        /// of throwing; a file holding JSON null also gives zero.
        /// </summary>
        private int CountQueuedAcceptances()
        {
            try
            {
                string path = GetQueuePath();
                if (!File.Exists(path))
                {
                    return 0;
                }

                byte[] bytes = File.ReadAllBytes(path);
                return JsonSerializer.Deserialize(bytes, LicenseJsonContext.Default.ListLicenseNoticeQueuedAcceptance)?.Count ?? 0;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return 0;
            }
        }

        /// <summary>
        /// The key is the lowercase hex SHA-256 of the server URL and both ids joined with a
        /// separator, or null if either id is blank, so changing server or identity gives a new
        /// key.
        /// </summary>
        private void UpdateAcceptanceCache(string? primaryId, string? secondaryId)
        {
            string? key = string.IsNullOrWhiteSpace(primaryId) || string.IsNullOrWhiteSpace(secondaryId)
                ? null
                : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{licensingConfiguration.ServerUrl}{StringTable.Text126()}{primaryId}{StringTable.Text126()}{secondaryId}")));

            bool wasRequired;
            lock (noticeLock)
            {
                // An unchanged key returns early, keeping loaded notices and recorded acceptances.
                if (cacheKey == key)
                {
                    return;
                }

                wasRequired = NeedsRiskNotice();
                cacheKey = key;
                cacheKeyValid = false;
                latestNotice = null;
                noticeLoaded = false;
                acceptedHash = null;
                caseInsensitiveKeys.Clear();
            }

            // After the reset latestNotice is null, so nothing is required; the event fires only
            // if something was required before.
            if (wasRequired)
            {
                riskNoticeStateChanged?.Invoke();
            }
        }

        private string GetCachePath(string name)
        {
            // The name is lowercased so callers using different casing reach the same file.
            return ResolveStoragePath(name.ToLowerInvariant() + StringTable.Text225());
        }

        /// <summary>
        /// Creates an empty cache file only when none exists; an existing file is left as it is and
        /// a completed task is returned.
        /// </summary>
        private Task ResetCacheFileAsync(string name, CancellationToken cancellationToken)
        {
            string path = GetCachePath(name);
            if (!File.Exists(path))
            {
                return WriteBytesAsync(path, Array.Empty<byte>(), cancellationToken);
            }

            return Task.CompletedTask;
        }
    }
}
