/*
 * Turns a license entitlement plus a build identity snapshot into a flat
 * NativeLicenseProofPayload, writes that payload as UTF-8 key=value lines in a fixed order, and
 * parses such lines back into a payload. CreatePayload copies identity and time fields, reduces
 * claims and limits to single values, clamps the hardware match count and trims text.
 * BuildCanonicalPayloadBytes then serializes the result and adds a storage-binding line chosen
 * from which package fields are filled. ParseCanonicalPayload reads by key rather than by
 * position, so missing lines fall back to empty strings, zero and false. The class holds no
 * mutable state.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WELVORO.Licensing.Client
{
    /// <summary>
    /// Every method is static and takes all of its input as arguments.
    /// </summary>
    public static class NativeLicenseProof
    {
        public const string Algorithm = "RSA-SHA256";
        public const string KeyId = "repo-native-rsa-20260416-002";
        /// <summary>
        /// These bounds are applied by NormalizeRequiredHardwareMatches both when a payload is
        /// created and when one is parsed, so payloads from either method carry a count from 2 to
        /// 3.
        /// </summary>
        private const int MinimumRequiredHardwareMatches = 2;
        private const int MaximumRequiredHardwareMatches = 3;
        public const string PublicKey =
            "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAmnGr8SNspOZK4N4X+To9GCLvFHEhnIxpE3Ma9PqRHHLOoMmJxg6hXpAlV0cbNlCYggIHPHnYq+/CRD38o1ynAVagG9rfM5pdH1FWgdBIdZUhUbF04+g5ZOOlGzttSmqgpUNYnUWjHinQauwX3neeQaVT5434VzGtT9SLNOHyccYWfzX8SAdlDW7EQ968JoPK4l+nfhXn8RDXxF9AAxKsi8aOnYS7dDzWRbwXaeXRZjo5CDEPxF/9FoT8ZiKn3HRclMhOP8mGszRztBBydd234pBRJFbNEWT+H04y+F15K9jUWDjP3bP8Odx/lvtp21rkwWDpfJYTC/sgErzsRrK5YgXSi4d9iZQekPjje9jzEBJjZ4pmlRCZsuuXCeb+igpDyOYxRk091V9y2mk6E0U5+m23D3MVDzzVSdXGB9TFc/wbyNFCJkICcKf1snQplAUAkuPyEHN5/4jmVRqqgyz76xyjb+I4fSpJ3jqED3eW177wIr/fnOb0dukZbWBUvE8XAgMBAAE=";

        /// <summary>
        /// Builds the payload from an entitlement and a build snapshot. When
        /// expectedPackageManifestHash is not null, it overrides the snapshot's manifest hash.
        /// </summary>
        public static NativeLicenseProofPayload CreatePayload(
            LicenseEntitlementPayload entitlement,
            BuildIdentitySnapshot buildIdentity,
            string? expectedPackageManifestHash = null)
        {
            // Both inputs are dereferenced below, so a null fails here with ArgumentNullException
            // instead of partway through the initializer.
            ArgumentNullException.ThrowIfNull(entitlement);
            ArgumentNullException.ThrowIfNull(buildIdentity);

            // Timestamps are stored as DateTime ticks so they serialize as plain integers. Claims
            // missing from the entitlement become false, and limits with no positive value become
            // 0. Thumbprints and file hashes are trimmed, with CR line breaks turned into LF.
            // Identity fields and fingerprint hashes are copied as they are and are only
            // normalized later, when written. An empty expectedPackageManifestHash still overrides
            // the snapshot, because ?? falls back only on null.
            return new NativeLicenseProofPayload
            {
                LicenseId = entitlement.LicenseId,
                InstallationId = entitlement.InstallationId,
                SeatId = entitlement.SeatId,
                Edition = entitlement.Edition,
                ProductId = entitlement.ProductId,
                AllowedBuildChannel = entitlement.AllowedBuildChannel,
                MinimumVersion = entitlement.MinimumVersion,
                IssuedAtUtcTicks = entitlement.IssuedAtUtc.Ticks,
                NotBeforeUtcTicks = entitlement.NotBeforeUtc.Ticks,
                RefreshRequiredAtUtcTicks = entitlement.RefreshRequiredAtUtc.Ticks,
                ExpiresAtUtcTicks = entitlement.ExpiresAtUtc.Ticks,
                NativeEngineClaim = GetClaim(entitlement, LicensingClaimKeys.NativeEngineAccess),
                BacktestClaim = GetClaim(entitlement, LicensingClaimKeys.BacktestAccess),
                OptimizationClaim = GetClaim(entitlement, LicensingClaimKeys.OptimizationAccess),
                PortfolioBacktestClaim = GetClaim(entitlement, LicensingClaimKeys.PortfolioBacktestAccess),
                PortfolioOptimizationClaim = GetClaim(entitlement, LicensingClaimKeys.PortfolioOptimizationAccess),
                OfflineExecutionClaim = GetClaim(entitlement, LicensingClaimKeys.OfflineExecutionAccess),
                LiveTradingClaim = GetClaim(entitlement, LicensingClaimKeys.LiveTradingAccess),
                OnlineValidUntilUtcTicks = entitlement.OnlineValidUntilUtc.Ticks,
                RequiredHardwareMatches = NormalizeRequiredHardwareMatches(entitlement.Fingerprint.RequiredMatches),
                MaxConcurrentSessions = GetNumericLimit(
                    entitlement,
                    LicensingClaimKeys.MaxConcurrentSessions),
                MaxOptimizationPopulation = GetNumericLimit(
                    entitlement,
                    LicensingClaimKeys.MaxOptimizationPopulation,
                    LicensingClaimKeys.RuntimeLimits.MaxPortfolioOptimizationPopulation),
                MachineGuidHash = entitlement.Fingerprint.MachineGuidHash,
                SmbiosUuidHash = entitlement.Fingerprint.EffectiveSmbiosUuidHash,
                SystemDriveHash = entitlement.Fingerprint.SystemDriveHash,
                ExpectedHostSignerThumbprint = NormalizeValue(entitlement.HostSigningThumbprint),
                ExpectedDllSignerThumbprint = NormalizeValue(entitlement.DllSigningThumbprint),
                ExpectedHostFileHash = NormalizeValue(buildIdentity.HostFileHash),
                ExpectedManagedAssemblyFileHash = NormalizeValue(buildIdentity.ManagedAssemblyFileHash),
                ExpectedDllFileHash = NormalizeValue(buildIdentity.DllFileHash),
                ExpectedPackageManifestHash = NormalizeValue(
                    expectedPackageManifestHash ?? buildIdentity.PackageManifestHash),
                ExpectedStorePackageFamilyName = NormalizeValue(entitlement.StorePackageFamilyName)
            };
        }

        /// <summary>
        /// Serializes the payload as one key=value per line, joined by '\n' with no trailing
        /// newline. The key spelling, the line order and the "True"/"False" spelling decide the
        /// exact bytes, so any change here produces different bytes for the same payload.
        /// </summary>
        public static byte[] BuildCanonicalPayloadBytes(NativeLicenseProofPayload payload)
        {
            ArgumentNullException.ThrowIfNull(payload);

            // The storage binding is chosen by precedence. A non-blank store package family name
            // wins; otherwise a blank manifest hash gives the registry/file-hash binding and a
            // non-blank one gives the manifest-hash binding. Example: an empty family name with
            // manifest hash "abc" gives ExpectedPackageManifestHash.
            var binding = !string.IsNullOrWhiteSpace(payload.ExpectedStorePackageFamilyName)
                ? WelvoroBuildIdentityStateStorageBinding.ExpectedMsixPackageFamilyName
                : string.IsNullOrWhiteSpace(payload.ExpectedPackageManifestHash)
                    ? WelvoroBuildIdentityStateStorageBinding.ProtectedUserRegistryFileHashBound
                    : WelvoroBuildIdentityStateStorageBinding.ExpectedPackageManifestHash;
            // The binding line is written first, but ParseCanonicalPayload never reads it back,
            // because it looks up only the payload's own keys.
            var pairs = new List<string>
            {
                WritePair("state-storage-binding", binding),
                WritePair("licenseId", payload.LicenseId),
                WritePair("installationId", payload.InstallationId),
                WritePair("seatId", payload.SeatId),
                WritePair("edition", payload.Edition),
                WritePair("productId", payload.ProductId),
                WritePair("allowedBuildChannel", payload.AllowedBuildChannel),
                WritePair("minimumVersion", payload.MinimumVersion),
                WritePair("issuedAtUtcTicks", payload.IssuedAtUtcTicks.ToString()),
                WritePair("notBeforeUtcTicks", payload.NotBeforeUtcTicks.ToString()),
                WritePair("refreshRequiredAtUtcTicks", payload.RefreshRequiredAtUtcTicks.ToString()),
                WritePair("expiresAtUtcTicks", payload.ExpiresAtUtcTicks.ToString()),
                WritePair("nativeEngineClaim", WriteBoolean(payload.NativeEngineClaim)),
                WritePair("backtestClaim", WriteBoolean(payload.BacktestClaim)),
                WritePair("optimizationClaim", WriteBoolean(payload.OptimizationClaim)),
                WritePair("portfolioBacktestClaim", WriteBoolean(payload.PortfolioBacktestClaim)),
                WritePair("portfolioOptimizationClaim", WriteBoolean(payload.PortfolioOptimizationClaim)),
                WritePair("offlineExecutionClaim", WriteBoolean(payload.OfflineExecutionClaim)),
                WritePair("liveTradingClaim", WriteBoolean(payload.LiveTradingClaim)),
                WritePair("onlineValidUntilUtcTicks", payload.OnlineValidUntilUtcTicks.ToString()),
                WritePair("requiredHardwareMatches", payload.RequiredHardwareMatches.ToString()),
                WritePair("maxConcurrentSessions", payload.MaxConcurrentSessions.ToString()),
                WritePair("maxOptimizationPopulation", payload.MaxOptimizationPopulation.ToString()),
                WritePair("machineGuidHash", payload.MachineGuidHash),
                WritePair("smbiosUuidHash", payload.SmbiosUuidHash),
                WritePair("systemDriveHash", payload.SystemDriveHash),
                WritePair("expectedHostSignerThumbprint", payload.ExpectedHostSignerThumbprint),
                WritePair("expectedDllSignerThumbprint", payload.ExpectedDllSignerThumbprint),
                WritePair("expectedHostFileHash", payload.ExpectedHostFileHash),
                WritePair("expectedManagedAssemblyFileHash", payload.ExpectedManagedAssemblyFileHash),
                WritePair("expectedDllFileHash", payload.ExpectedDllFileHash),
                WritePair("expectedPackageManifestHash", payload.ExpectedPackageManifestHash)
            };

            // The family-name line is added only when a value is present, so payloads without a
            // store package contain no such line at all rather than an empty value.
            if (!string.IsNullOrWhiteSpace(payload.ExpectedStorePackageFamilyName))
            {
                pairs.Add(WritePair(
                    "expectedStorePackageFamilyName",
                    payload.ExpectedStorePackageFamilyName));
            }

            // Values are not escaped. A value with an inner '\n' becomes two lines, and a value
            // containing '=' is kept whole because the parser splits at the first '=' only.
            return Encoding.UTF8.GetBytes(string.Join('\n', pairs));
        }

        /// <summary>
        /// Rebuilds a payload from bytes in the format above. Lookups are by key, so line order
        /// does not matter, and keys are case-sensitive. Absent keys fall back to an empty string,
        /// 0 or false. A missing requiredHardwareMatches therefore reads as 0 and is clamped to 2.
        /// </summary>
        public static NativeLicenseProofPayload ParseCanonicalPayload(byte[] payloadBytes)
        {
            ArgumentNullException.ThrowIfNull(payloadBytes);

            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // Empty lines are dropped and each line is trimmed, which also strips a trailing '\r'
            // left over from CRLF text.
            foreach (var line in Encoding.UTF8.GetString(payloadBytes).Split(
                '\n',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var separatorIndex = line.IndexOf('=');
                // Lines with no '=' (index -1) or with an empty key (index 0) are skipped
                // silently.
                if (separatorIndex <= 0)
                {
                    continue;
                }

                // Splitting at the first '=' keeps any later '=' in the value, so "k=a=b" gives
                // key "k" and value "a=b". A repeated key overwrites the earlier entry, so the
                // last occurrence wins.
                values[line[..separatorIndex]] = line[(separatorIndex + 1)..];
            }

            // Apart from the hardware match count, parsed counts and ticks are not range-checked
            // here.
            return new NativeLicenseProofPayload
            {
                LicenseId = ReadValue(values, "licenseId"),
                InstallationId = ReadValue(values, "installationId"),
                SeatId = ReadValue(values, "seatId"),
                Edition = ReadValue(values, "edition"),
                ProductId = ReadValue(values, "productId"),
                AllowedBuildChannel = ReadValue(values, "allowedBuildChannel"),
                MinimumVersion = ReadValue(values, "minimumVersion"),
                IssuedAtUtcTicks = ReadInt64(values, "issuedAtUtcTicks"),
                NotBeforeUtcTicks = ReadInt64(values, "notBeforeUtcTicks"),
                RefreshRequiredAtUtcTicks = ReadInt64(values, "refreshRequiredAtUtcTicks"),
                ExpiresAtUtcTicks = ReadInt64(values, "expiresAtUtcTicks"),
                NativeEngineClaim = ReadBoolean(values, "nativeEngineClaim"),
                BacktestClaim = ReadBoolean(values, "backtestClaim"),
                OptimizationClaim = ReadBoolean(values, "optimizationClaim"),
                PortfolioBacktestClaim = ReadBoolean(values, "portfolioBacktestClaim"),
                PortfolioOptimizationClaim = ReadBoolean(values, "portfolioOptimizationClaim"),
                OfflineExecutionClaim = ReadBoolean(values, "offlineExecutionClaim"),
                LiveTradingClaim = ReadBoolean(values, "liveTradingClaim"),
                OnlineValidUntilUtcTicks = ReadInt64(values, "onlineValidUntilUtcTicks"),
                RequiredHardwareMatches = NormalizeRequiredHardwareMatches(ReadInt32(values, "requiredHardwareMatches")),
                MaxConcurrentSessions = ReadInt32(values, "maxConcurrentSessions"),
                MaxOptimizationPopulation = ReadInt32(values, "maxOptimizationPopulation"),
                MachineGuidHash = ReadValue(values, "machineGuidHash"),
                SmbiosUuidHash = ReadValue(values, "smbiosUuidHash"),
                SystemDriveHash = ReadValue(values, "systemDriveHash"),
                ExpectedHostSignerThumbprint = ReadValue(values, "expectedHostSignerThumbprint"),
                ExpectedDllSignerThumbprint = ReadValue(values, "expectedDllSignerThumbprint"),
                ExpectedHostFileHash = ReadValue(values, "expectedHostFileHash"),
                ExpectedManagedAssemblyFileHash = ReadValue(values, "expectedManagedAssemblyFileHash"),
                ExpectedDllFileHash = ReadValue(values, "expectedDllFileHash"),
                ExpectedPackageManifestHash = ReadValue(values, "expectedPackageManifestHash"),
                ExpectedStorePackageFamilyName = ReadValue(values, "expectedStorePackageFamilyName")
            };
        }

        /// <summary>
        /// Every written value goes through NormalizeValue, so null becomes an empty value and
        /// surrounding whitespace is dropped.
        /// </summary>
        private static string WritePair(string key, string value) =>
            key + "=" + NormalizeValue(value);

        /// <summary>
        /// CRLF is converted before lone CR so that "a\r\nb" becomes "a\nb" rather than "a\n\nb".
        /// Trimming comes last.
        /// </summary>
        private static string NormalizeValue(string? value) =>
            (value ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal)
            .Trim();

        /// <summary>
        /// This spelling must match ReadBoolean's ordinal check, which accepts only "True"; text
        /// such as "true" would read back as false.
        /// </summary>
        private static string WriteBoolean(bool value) => value ? "True" : "False";

        /// <summary>
        /// Returns true only when the key is present and its value is true; a missing key counts as
        /// false.
        /// </summary>
        private static bool GetClaim(LicenseEntitlementPayload entitlement, string key) =>
            entitlement.Claims.TryGetValue(key, out var value) && value;

        /// <summary>
        /// Returns the first strictly positive limit, checking the keys in the order given, or 0 if
        /// none is found. Example: if MaxOptimizationPopulation is absent or 0 and the portfolio
        /// key holds 500, the result is 500. A negative value is skipped just like a missing one.
        /// </summary>
        private static int GetNumericLimit(LicenseEntitlementPayload entitlement, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (!entitlement.Limits.TryGetValue(key, out var value))
                {
                    continue;
                }

                if (value > 0)
                {
                    return value;
                }
            }

            return 0;
        }

        /// <summary>
        /// Clamps into the range 2 to 3: 0 or 1 becomes 2, 5 becomes 3, and 3 stays 3.
        /// </summary>
        private static int NormalizeRequiredHardwareMatches(int value) => Math.Clamp(
            value,
            MinimumRequiredHardwareMatches,
            MaximumRequiredHardwareMatches);

        /// <summary>
        /// A missing key yields an empty string, never null, so later parsing and comparisons need
        /// no null checks.
        /// </summary>
        private static string ReadValue(
            IReadOnlyDictionary<string, string> values,
            string key) =>
            values.TryGetValue(key, out var value) ? value : string.Empty;

        private static bool ReadBoolean(IReadOnlyDictionary<string, string> values, string key) =>
            string.Equals(ReadValue(values, key), "True", StringComparison.Ordinal);

        /// <summary>
        /// Missing, empty or unparsable text, including numbers outside the int range, yields 0.
        /// </summary>
        private static int ReadInt32(IReadOnlyDictionary<string, string> values, string key) =>
            int.TryParse(ReadValue(values, key), out var value) ? value : 0;

        /// <summary>
        /// Unreadable ticks also fall back to 0, which is the tick count of DateTime.MinValue.
        /// </summary>
        private static long ReadInt64(IReadOnlyDictionary<string, string> values, string key) =>
            long.TryParse(ReadValue(values, key), out var value) ? value : 0;
    }
}
