using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using WELVORO.Core.LiveBroker;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Simulation;

/// <summary>
/// Persists the minimal resident simulation anchor contract.
///
/// Current implementation:
/// - one atomic JSON envelope per state key
/// </summary>
public sealed class SimulationVenueStateStore
{
    private static readonly SimulationJsonSerializerContext s_jsonContext = new(new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    });

    public const long IdentityBlockSize = 1_000_000;

    private const string IdentityBlocksFolderName = "identity-blocks";
    private const string RegistryFileName = "registry.json";
    private const string RegistryLockFileName = "registry.lock";

    private static readonly object s_registryGate = new();

    private readonly string _rootFolder;
    private readonly ILogger<SimulationVenueStateStore>? _logger;

    // Per-state-key serialization: every save/load/reset for a given state key
    // takes the same object under the same lock.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> _stateFileLocks = new(StringComparer.OrdinalIgnoreCase);

    public SimulationVenueStateStore(string rootFolder, ILogger<SimulationVenueStateStore>? logger = null)
    {
        if (string.IsNullOrWhiteSpace(rootFolder))
        {
            throw new ArgumentException("A simulation state folder is required.", nameof(rootFolder));
        }

        _rootFolder = rootFolder;
        _logger = logger;
        // Creating the root here lets Save write without checking the folder; an existing folder
        // is left as is.
        Directory.CreateDirectory(_rootFolder);
    }

    public SimulationVenueStateSnapshot? Load(LiveVenueConnectionOptions options)
    {
        string key = BuildStateKey(options);
        string path = GetStatePath(key);

        // A missing file is the normal fresh-start case and returns null without logging.
        if (!File.Exists(path))
        {
            return null;
        }

        // Reads take the same per-key gate as Save and Reset, so a load never overlaps a move or
        // delete for that key.
        lock (_stateFileLocks.GetOrAdd(key, static _ => new object()))
        {
        try
        {
            SimulationVenueStateSnapshot snapshot = JsonSerializer.Deserialize(File.ReadAllText(path), s_jsonContext.SimulationVenueStateSnapshot)
                ?? throw new InvalidDataException($"Simulation state file {path} was empty.");
            // Only version 4 is accepted; any other version is rejected, not migrated.
            if (snapshot.Version != 4)
            {
                throw new InvalidDataException($"Simulation state file {path} uses unsupported version {snapshot.Version}; expected 4.");
            }
            ValidateSnapshot(snapshot, key, path);
            return snapshot;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load simulation state from {Path}", path);
            throw;
        }
        }
    }

    /// <summary>
    /// Save order: temp content write → fsync, then File.Move which replaces the destination
    /// atomically with overwrite:true, so a killed save leaves either the previous valid
    /// snapshot or the complete new one, never a partial file. A killed save can orphan the
    /// temporary file; only the final state file is authoritative.
    /// </summary>
    public void Save(LiveVenueConnectionOptions options, SimulationVenueStateSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        string key = BuildStateKey(options);
        // The key and save stamp are set on the caller's snapshot before validation, so a snapshot
        // built in memory passes the key and UTC checks.
        snapshot.StateKey = key;
        string path = GetStatePath(key);
        // DateTime.UtcNow has Kind Utc, which is what ValidateSnapshot requires of SavedAtUtc.
        snapshot.SavedAtUtc = DateTime.UtcNow;
        ValidateSnapshot(snapshot, key, path);
        // The temp name is derived from the final path, so each state key gets its own temp file.
        string tempPath = path + StringTable.StringAt293();

        object gate = _stateFileLocks.GetOrAdd(key, static _ => new object());
        lock (gate)
        {
            try
            {
                // WriteThrough plus Flush(flushToDisk: true) push the bytes to disk before the
                // move, so the renamed file already holds the complete snapshot.
                using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
                {
                    JsonSerializer.Serialize(stream, snapshot, s_jsonContext.SimulationVenueStateSnapshot);
                    stream.Flush(flushToDisk: true);
                }

                // The move happens only after the temp file is fully flushed, so the state path
                // never names a half-written file; overwrite:true lets a later save replace the
                // earlier snapshot.
                File.Move(tempPath, path, overwrite: true);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to save simulation state to {Path}", path);
                // A cleanup failure is only logged, so the rethrow below still reports the
                // original save error.
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch (Exception cleanupEx)
                {
                    _logger?.LogError(cleanupEx, StringTable.StringAt295(), tempPath);
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Hands out the next identity block of this state folder, so orders, deals and positions of
    /// a venue that starts without a recorded block never reuse ids of an earlier one. The
    /// registry holds the last block handed out; the lock file keeps other processes out while
    /// it is read and rewritten.
    /// </summary>
    public long ReserveIdentityBlock(LiveVenueConnectionOptions options)
    {
        string key = BuildStateKey(options);
        string folder = Path.Combine(_rootFolder, IdentityBlocksFolderName);
        lock (s_registryGate)
        {
            Directory.CreateDirectory(folder);
            using FileStream registryLock = OpenLockFile(Path.Combine(folder, RegistryLockFileName));
            string registryPath = Path.Combine(folder, RegistryFileName);
            long lastBlock = File.Exists(registryPath)
                ? System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(registryPath))?["lastBlock"]?.GetValue<long>() ?? 0
                : 0;
            long block = lastBlock + 1;
            string tempPath = registryPath + ".tmp";
            File.WriteAllText(tempPath, new System.Text.Json.Nodes.JsonObject { ["lastBlock"] = block }.ToJsonString());
            File.Move(tempPath, registryPath, overwrite: true);
            _logger?.LogInformation("Reserved identity block {Block} for simulation state {StateKey}", block, key);
            return block;
        }
    }

    /// <summary>
    /// FileShare.None plus FileAccess.ReadWrite, with a short retry while another holder
    /// releases the file.
    /// </summary>
    private static FileStream OpenLockFile(string path)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (attempt < 100)
            {
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Deletes the saved state for this state key so the venue's next start begins without
    /// resumed state. Returns true if a state file existed and was removed. Serialized
    /// against concurrent saves for the same state key by the per-state-key gate, so a
    /// save cannot re-create the file while a Reset is deleting it.
    /// </summary>
    public bool Reset(LiveVenueConnectionOptions options)
    {
        string key = BuildStateKey(options);
        string path = GetStatePath(key);
        if (!File.Exists(path))
        {
            return false;
        }

        lock (_stateFileLocks.GetOrAdd(key, static _ => new object()))
        {
            // Re-check under the lock: the file may have changed between the pre-check and here.
            if (!File.Exists(path))
            {
                return false;
            }
            File.Delete(path);
            return true;
        }
    }

    public static string BuildStateKey(LiveVenueConnectionOptions options)
    {
        // Null options fall back to defaults, which must still normalize to the simulation
        // provider or the call throws.
        LiveVenueConnectionOptions normalized = (options ?? new LiveVenueConnectionOptions()).Normalize();
        if (!string.Equals(normalized.ProviderId, StringTable.StringAt6(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("SimulationVenueStateStore only supports SimulationVenue demo providers.");
        }
        SimulationVenueOptions simulation = normalized.Simulation;
        string mode = normalized.IsDemo
            ? StringTable.StringAt297()
            : StringTable.StringAt296();

        // Only these fields feed the hash; any other option can change without moving the saved
        // state to a new key.
        SimulationVenueOptions accountContract = new SimulationVenueOptions
        {
            Mode = simulation.Mode,
            AccountingMode = simulation.AccountingMode,
            AccountStartingBalanceRaw = simulation.AccountStartingBalanceRaw,
            AccountMoneyDigits = simulation.AccountMoneyDigits,
            AccountCurrency = simulation.AccountCurrency,
            AccountDepositAssetId = simulation.AccountDepositAssetId,
            Instruments = simulation.Instruments.OrderBy(static instrument => instrument.InstrumentId, StringComparer.Ordinal).ToArray(),
            CurrencyConversionRoutes = simulation.CurrencyConversionRoutes.OrderBy(static route => route.Id, StringComparer.Ordinal).ToArray(),
            Seed = simulation.Seed,
            StartTimeUtc = simulation.StartTimeUtc,
            LiveTickIntervalMs = simulation.LiveTickIntervalMs,
            ReplaySpeedMultiplier = simulation.ReplaySpeedMultiplier,
            ReplayDataFolder = simulation.ReplayDataFolder,
            ReplayMarketFolder = simulation.ReplayMarketFolder,
        };
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(LiveBrokerJson.Serialize(accountContract)))).ToLowerInvariant();
        // Broker and account identify the resident venue. The descriptor identifies its money,
        // currency, seed, and windows; changing any one creates a separate restart namespace.
        string[] keyParts =
        {
            normalized.ProviderId,
            mode,
            normalized.AccountId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            hash
        };
        // With account 42 the key reads provider_mode_42_ followed by 64 lowercase hex digits.
        return string.Join("_", keyParts);
    }

    private string GetStatePath(string stateKey)
    {
        // SHA256 digests give the state key bounded length while keeping the folder readable.
        string fileStem = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stateKey))).ToLowerInvariant();
        // Any state key maps to a fixed-length name of 64 hex digits plus ".state.json".
        return Path.Combine(_rootFolder, $"{fileStem}.state.json");
    }

    /// <summary>
    /// Keys are versioned file contracts, not just dictionary keys: a renamed lineage key,
    /// mismatched provider, account, or anchor must fence the file rather than letting
    /// open orders silently resume under the new name.
    /// </summary>
    private static void ValidateSnapshot(SimulationVenueStateSnapshot snapshot, string expectedStateKey, string path)
    {
        // A file whose stored key differs from the key rebuilt from the options is refused rather
        // than resumed.
        if (!string.Equals(snapshot.StateKey, expectedStateKey, StringComparison.Ordinal)) throw new InvalidDataException($"Simulation state file {path}{StringTable.StringAt304()}");
        // A default value or a non-UTC Kind is rejected; a stamp read back without a UTC offset
        // fails here.
        if (snapshot.SavedAtUtc == default || snapshot.SavedAtUtc.Kind != DateTimeKind.Utc) throw new InvalidDataException($"Simulation state file {path} requires a UTC save stamp.");
        if (snapshot.LiveAnchorTimeUtc == default || snapshot.LiveAnchorTimeUtc.Kind != DateTimeKind.Utc) throw new InvalidDataException($"Simulation state file {path} requires UTC DateTime anchors.");
        if (snapshot.LiveTickIndex < 0) throw new InvalidDataException($"Simulation state file {path}{StringTable.StringAt307()}");
        // Balance versions start at 1, so zero or negative marks a corrupt file.
        if (snapshot.AccountBalanceVersion < 1) throw new InvalidDataException($"Simulation state file {path}{StringTable.StringAt307()}");
        // Empty collections are valid; only a missing (null) collection marks the file incomplete.
        if (snapshot.Symbols is null ||
            snapshot.DealHistoryBase64 is null ||
            snapshot.OrderHistoryBase64 is null ||
            snapshot.OpenPositionsBase64 is null ||
            snapshot.OpenOrdersBase64 is null ||
            snapshot.ActivatedStopLimitOrderIds is null) throw new InvalidDataException($"Simulation state file {path} is incomplete.");
    }
}
