/*
 * Decides whether a provider's cached continuous series for a futures root must be rebuilt, and
 * starts the asynchronous rebuild. GetStaleReason compares the cache against several inputs: the
 * contract bar files on disk, the build sidecar, the roll-override and frozen-offset fingerprints,
 * and the product roll rule. It returns the first mismatch as a readable reason, or null when
 * nothing needs doing. EnsureUpToDateAsync hands its arguments to BuildAsyncStateMachine and
 * returns that machine's task. ResolveRollDate gives a contract's roll trading date only under the
 * frozen-spread Panama mode with the product rule enabled.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using App.Text;

namespace WELVORO.Data.Futures;

/// <summary>
/// Provider-neutral continuous-futures orchestration shared by every loader that
/// consumes individual contract bars.
/// <para>
/// The stitched series is cached as ordinary binary bar files under a reserved continuous
/// symbol together with a small sidecar that records how they were built. A caller only
/// needs the simple question: is this cache newer than its constituent contracts, the roll
/// rule, frozen roll offsets and roll overrides? If it is, everything is served straight from
/// disk; if not, the chain is rebuilt.
/// </para>
/// </summary>
public sealed partial class FuturesContinuousContractService {
    /// <summary>
    /// Copies every argument into a fresh BuildAsyncStateMachine and sets State to -1, then calls
    /// Builder.Start last, because the machine reads these fields as soon as it runs. The returned
    /// task completes with the build result, or with whatever fault or cancellation the machine
    /// records.
    /// </summary>
    public Task<FuturesContinuousBuildResult> EnsureUpToDateAsync(string providerId, string root, IReadOnlyCollection<FuturesContinuousResolution>? resolutions = null, CancellationToken cancellationToken = default, DateTime? rollsDueAtUtc = null) {
        BuildAsyncStateMachine stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder<FuturesContinuousBuildResult>.Create();
        stateMachine.Service = this;
        stateMachine.ProviderId = providerId;
        stateMachine.Root = root;
        stateMachine.Resolutions = resolutions;
        stateMachine.Token = cancellationToken;
        stateMachine.RollsDueAtUtc = rollsDueAtUtc;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    /// <summary>
    /// Returns null when the cache is current or no contract files exist for the root, and
    /// otherwise a reason string. Checks run in a fixed order and the first failure wins.
    /// </summary>
    public string? GetStaleReason(string providerId, string root, IReadOnlyCollection<FuturesContinuousResolution>? resolutions = null) {
        string providerKey = NormalizeKey(providerId);
        Market market = ParseMarket(providerId);
        string rootKey = ValidateTicker(root).ToUpperInvariant();
        Symbol symbol = new(FuturesSymbology.ContinuousSymbol(rootKey), AssetClass.Future, market, null);
        string sidecarPath = GetSidecarPath(providerKey, rootKey);
        // A file at the sidecar path plus a fixed suffix makes the series stale before any other
        // check runs.
        if (File.Exists(sidecarPath + StringTable.LoadText843())) {
            return StringTable.LoadText844() + symbol.Ticker + StringTable.LoadText845();
        }
        // A null or empty list means both Minute and Daily are checked.
        IReadOnlyCollection<FuturesContinuousResolution> requested = resolutions is { Count: > 0 }
            ? resolutions
            : [FuturesContinuousResolution.Minute, FuturesContinuousResolution.Daily];
        List<(string Contract, DateTime LastWriteUtc, bool Preferred)> contracts = new();
        string providerRoot = Path.Combine(cacheRoot, StringTable.Literal89(), providerKey);
        (string Suffix, bool Preferred)[] folders = new (string, bool)[2] { (StringTable.GetCachedString554(), true), (StringTable.GetCachedString555(), false) };
        foreach ((string suffix, bool preferred) in folders) {
            string folder = Path.Combine(providerRoot, suffix);
            if (!Directory.Exists(folder)) {
                continue;
            }
            foreach (string file in Directory.EnumerateFiles(folder, StringTable.LoadText846())) {
                string contract = Path.GetFileNameWithoutExtension(file).ToUpperInvariant();
                if (FuturesSymbology.IsContinuousSymbol(contract)) {
                    continue;
                }
                // Parsing uses the injected clock's date. A name that fails to parse or belongs to
                // another root is ignored.
                if (FuturesSymbology.TryParse(contract, DateOnly.FromDateTime(clock()), out FuturesSymbolParts? parts) && string.Equals(parts.Value.Root, rootKey, StringComparison.OrdinalIgnoreCase)) {
                    contracts.Add((contract, File.GetLastWriteTimeUtc(file), preferred));
                }
            }
        }
        // With no constituent contracts there is nothing to build, so no reason is given even if a
        // cached series exists.
        if (contracts.Count == 0) {
            return null;
        }
        if (!File.Exists(sidecarPath)) {
            return symbol.Ticker + StringTable.LoadText847();
        }
        // Example: if a contract file was written at 10:00 UTC and the minute series at 09:00 UTC,
        // the loop below reports the minute series as stale.
        DateTime newestContractUtc = contracts.Max(static c => c.LastWriteUtc);
        foreach (FuturesContinuousResolution resolution in requested) {
            string path = resolution == FuturesContinuousResolution.Minute
                ? BinaryBarReader.GetBinaryPath(cacheRoot, symbol, null)
                : BinaryBarReader.GetDailyBinaryPath(cacheRoot, symbol, null);
            // A non-Daily series is expected only when at least one preferred-folder contract
            // exists.
            if (resolution != FuturesContinuousResolution.Daily && !contracts.Any(static c => c.Preferred)) {
                continue;
            }
            if (!File.Exists(path)) {
                return symbol.Ticker + StringTable.Literal39() + ResolutionKey(resolution) + StringTable.LoadText848();
            }
            if (File.GetLastWriteTimeUtc(path) < newestContractUtc) {
                return $"{StringTable.LoadText849()}{rootKey}{StringTable.LoadText850()}{symbol.Ticker}{StringTable.Literal39()}{ResolutionKey(resolution)}{StringTable.Literal84()}";
            }
        }
        // The sidecar is parsed only after the file and timestamp checks pass, so a malformed
        // sidecar is reported here, with the exception message, only when the series files look
        // fresh.
        FuturesContinuousBuildResult? info;
        try {
            info = ReadSidecarFile(sidecarPath);
        } catch (Exception ex) when (ex is JsonException || ex is IOException) {
            return $"{StringTable.LoadText851()}{symbol.Ticker}{StringTable.LoadText852()}{ex.Message}{StringTable.Literal77()}";
        }
        // A null result is treated like a missing sidecar.
        if (info == null) {
            return symbol.Ticker + StringTable.LoadText847();
        }
        foreach (FuturesContinuousResolution resolution in requested) {
            string path = resolution == FuturesContinuousResolution.Minute
                ? BinaryBarReader.GetBinaryPath(cacheRoot, symbol, null)
                : BinaryBarReader.GetDailyBinaryPath(cacheRoot, symbol, null);
            // A series file that exists while the sidecar records zero bars for it, or has no
            // entry for its key, is stale.
            if (File.Exists(path) && info.BarCounts.GetValueOrDefault(ResolutionKey(resolution)) == 0) {
                return symbol.Ticker + StringTable.Literal39() + ResolutionKey(resolution) + StringTable.LoadText853();
            }
        }
        // Fingerprints are compared ordinally, so any text difference in the root's overrides
        // forces a rebuild.
        string overrides = FuturesRollOverrides.Load(cacheRoot, providerKey).Fingerprint(rootKey);
        if (!string.Equals(info.RollOverrides, overrides, StringComparison.Ordinal)) {
            return $"{StringTable.LoadText851()}{rootKey}{StringTable.LoadText854()}{symbol.Ticker}{StringTable.LoadText855()}";
        }
        string frozenOffsets;
        try {
            frozenOffsets = FuturesRollOffsetStore.Fingerprint(ReadFrozenOffsets(cacheRoot, providerKey, rootKey));
        } catch (InvalidDataException ex) {
            return ex.Message;
        }
        if (!string.Equals(info.FrozenOffsets, frozenOffsets, StringComparison.Ordinal)) {
            return $"{StringTable.LoadText856()}{rootKey}{StringTable.LoadText857()}{symbol.Ticker}{StringTable.LoadText855()}";
        }
        // Roll rules are compared only in the frozen-spread Panama mode and only when the sidecar
        // recorded a rule.
        if (info.RollMode != FuturesRollMode.FrozenSpreadPanama || info.RollRule == null) {
            return null;
        }
        FuturesProduct? product = FuturesProductCatalog.Find(rootKey);
        // Roots missing from the product catalog skip the rule comparison and count as current.
        if (product == null) {
            return null;
        }
        // The per-root days override feeds into the described rule, so changing only that override
        // makes the series stale.
        int? daysOverride = FuturesRollRules.ReadDaysOverride(cacheRoot, providerKey, rootKey);
        string rule = FuturesRollRules.GetRule(product, daysOverride).Describe();
        if (string.Equals(info.RollRule, rule, StringComparison.Ordinal)) {
            return null;
        }
        return $"{symbol.Ticker}{StringTable.LoadText858()}{info.RollRule ?? StringTable.LoadText859()}{StringTable.LoadText860()}{rule}{StringTable.GetCachedString370()}";
    }

    /// <summary>
    /// Returns null unless a product is given, the mode is frozen-spread Panama and the options
    /// enable the product rule. Otherwise the date comes from the contract's year, month and
    /// expiration date together with autoDays.
    /// </summary>
    private static DateOnly? ResolveRollDate(ContractEntry contract, FuturesProduct product, FuturesContinuousBuildOptions options, int? autoDays) {
        if (product == null || options.RollMode != FuturesRollMode.FrozenSpreadPanama || !options.UseProductRollRule) {
            return null;
        }
        return FuturesRollRules.GetRollTradingDate(product, contract.Parts.Year, contract.Parts.Month, contract.ExpirationDate, null, autoDays, null);
    }
}
