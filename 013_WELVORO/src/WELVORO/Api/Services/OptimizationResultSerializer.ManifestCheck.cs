/*
 * Checks that stored optimization artifacts still match the inputs that produced them, and clears
 * leftover files from job folders. ValidateResult compares a stored backtest snapshot with an
 * optimization result and its request, field by field. ValidateManifest checks an envelope's
 * property set, version and number settings, then recomputes its objective key. Both throw
 * InvalidDataException on the first mismatch. PruneStaleEntries walks the job directories, and
 * ValueLookup answers one key at a time through a reused SQLite command.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using WELVORO.Api.Models;
using Analytics.Series;
using App.Conversion;
using Microsoft.Data.Sqlite;

namespace WELVORO.Api.Services;

public partial class OptimizationResultSerializer
{
    /// <summary>
    /// Every check throws the same message, so one differing field in any group rejects the whole
    /// snapshot.
    /// </summary>
    private static void ValidateResult(
        OptimizationResultResponse compressed,
        OptimizationBacktestResultDto uncompressed,
        BacktestResultResponse stored,
        IReadOnlyDictionary<string, object> replayParams)
    {
        // The snapshot must be for the same backtest id, have Completed status and carry a
        // completion time. Comparisons are ordinal, so a difference only in letter case still
        // counts as a mismatch.
        if (!string.Equals(stored.Id, uncompressed.BacktestId, StringComparison.Ordinal)
            || !string.Equals(stored.Status, BacktestJobStatus.Completed.ToString(), StringComparison.Ordinal)
            || stored.CompletedAt == null)
            throw new InvalidDataException($"Stored backtest snapshot '{uncompressed.BacktestId}' does not match the requested optimization objective.");

        // The result's parameters merged with the request's fixed parameters must equal both the
        // replay parameters and the stored parameters. A null stored set also fails.
        var expectedParams = BacktestSession.MergeParameters(uncompressed.Parameters, compressed.Request.FixedParameters);
        if (!ParameterComparer.ParametersEqual(expectedParams, replayParams)
            || stored.Parameters == null
            || !ParameterComparer.ParametersEqual(stored.Parameters, expectedParams))
            throw new InvalidDataException($"Stored backtest snapshot '{uncompressed.BacktestId}' does not match the requested optimization objective.");

        var storedRequest = stored.RunManifest.Request;
        var restoredRequest = compressed.Request;
        // Instruments whose normalized role is Context are dropped from both sides before
        // comparing. Adding or removing context instruments therefore does not break the match.
        // The last condition also requires the manifest's effective engine runtime to be
        // PlatformApi.
        if (!string.Equals(stored.Algorithm, restoredRequest.Algorithm, StringComparison.Ordinal)
            || !WindowStructurallyEqual(
                stored.Instruments.Where(instrument => NormalizeRole(instrument.Role) != "Context").ToList(),
                restoredRequest.Instruments.Where(instrument => NormalizeRole(instrument.Role) != "Context").ToList())
            || !string.Equals(stored.PrimaryInstrumentId, restoredRequest.PrimaryInstrumentId, StringComparison.Ordinal)
            || !SequenceStructurallyEqual(stored.ExecutionAccounts, restoredRequest.ExecutionAccounts)
            || !BacktestRequestNormalizer.AreMarginSchedulesEqual(stored.MarginSchedules, restoredRequest.MarginSchedules)
            || !string.Equals(stored.PortfolioReportingCurrency, restoredRequest.PortfolioReportingCurrency, StringComparison.Ordinal)
            || !stored.CurrencyConversionRoutes.SequenceEqual(restoredRequest.CurrencyConversionRoutes)
            || stored.BacktestStartDate != restoredRequest.StartDate
            || stored.BacktestEndDate != restoredRequest.EndDate
            || !string.Equals(storedRequest.AlgorithmDispatchMode, restoredRequest.AlgorithmDispatchMode, StringComparison.Ordinal)
            || storedRequest.IndicatorHistoryDepth != restoredRequest.IndicatorHistoryDepth
            || storedRequest.WarmupDays != restoredRequest.WarmupDays
            || storedRequest.MaxDrawdownStopPct != restoredRequest.MaxDrawdownStopPct
            || storedRequest.MaxDrawdownFromStartPct != restoredRequest.MaxDrawdownFromStartPct
            || storedRequest.SimulationSeed != restoredRequest.SimulationSeed
            || storedRequest.SimulationStartTimeUtc != restoredRequest.SimulationStartTimeUtc
            || !string.Equals(stored.RunManifest?.EffectiveEngineRuntime, StrategyExecutionDispatchMode.PlatformApi, StringComparison.Ordinal))
            throw new InvalidDataException($"Stored backtest snapshot '{uncompressed.BacktestId}' does not match the requested optimization objective.");

        // Metrics use exact equality with no tolerance. A value that differs in its last digit
        // rejects the snapshot.
        if (stored.TotalReturnPct != uncompressed.TotalReturnPct
            || stored.MaxDrawdownPct != uncompressed.MaxDrawdownPct
            || !CapitalUsageValidator.MetricsEqual(stored.CapitalUsageMetrics, uncompressed.CapitalUsageMetrics)
            || stored.TimeWeightedTradeProfit != uncompressed.TimeWeightedTradeProfit
            || stored.WinRate != uncompressed.WinRate
            || stored.ProfitFactor != uncompressed.ProfitFactor
            || stored.TotalSwaps != uncompressed.TotalSwaps
            || stored.LongSwaps != uncompressed.LongSwaps
            || stored.ShortSwaps != uncompressed.ShortSwaps
            || stored.TotalTrades != uncompressed.TotalTrades
            || stored.StoppedEarly != uncompressed.StoppedEarly
            || !string.Equals(stored.StopReason, uncompressed.StopReason, StringComparison.Ordinal)
            || stored.StoppedAt != uncompressed.StoppedAt)
            throw new InvalidDataException($"Stored backtest snapshot '{uncompressed.BacktestId}' does not match the requested optimization objective.");
    }

    private void PruneStaleEntries()
    {
        // Errors are caught per directory, so one unreadable job folder is logged and skipped
        // while the rest are still scanned. An error while listing _jobsDir itself is outside the
        // try and propagates.
        foreach (var directory in Directory.EnumerateDirectories(_jobsDir))
        {
            try
            {
                foreach (var path in Directory.EnumerateFiles(directory))
                {
                    var fileName = Path.GetFileName(path);
                    // Only files whose names begin with one of the two prefixes go to
                    // TryDeleteArtifactFile. Every other file is left in place.
                    if (fileName.StartsWith(FailedCleanupSuffix, StringComparison.Ordinal)
                        || fileName.StartsWith(RegistryTransactionPrefix, StringComparison.Ordinal))
                        TryDeleteArtifactFile(path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Unable to inspect optimization artifact directory {Directory}.", directory);
            }
        }
    }

    private static void ValidateManifest(
        string expectedObjectiveKey,
        JsonElement root)
    {
        BacktestRunManifest manifest;
        string actualObjectiveKey;
        // Names are kept in a list so that duplicates still count. The count check combined with
        // set equality accepts exactly these four properties, each appearing once. For example, an
        // extra property or a repeated Result gives a count of 5 and is rejected.
        var propertyNames = root.EnumerateObject().Select(property => property.Name).ToList();
        var expectedPropertyNames = new[]
        {
            Envelope.CanonicalizationVersion,
            Envelope.DecimalScale,
            Envelope.NumberFormat,
            Envelope.Result,
        };
        if (propertyNames.Count != expectedPropertyNames.Length
            || !propertyNames.ToHashSet(StringComparer.Ordinal).SetEquals(expectedPropertyNames))
            throw new InvalidDataException($"Stored optimization backtest '{expectedObjectiveKey}' has an invalid envelope.");
        // The version string must equal the current or the legacy value. Any other value,
        // including a missing one, throws.
        var isCurrentVersion = GetString(root, Envelope.CanonicalizationVersion) == CurrentCanonicalizationVersion;
        if (!isCurrentVersion && GetString(root, Envelope.CanonicalizationVersion) != LegacyCanonicalizationVersion)
            throw new InvalidDataException("Stored optimization backtest envelope has an unsupported canonicalization version.");
        // The manifest is read by the path that matches the version, so legacy envelopes keep
        // their own layout.
        manifest = isCurrentVersion ? DeserializeManifest(root) : DeserializeLegacyManifest(root);
        Dictionary<string, object> envelope;
        if (isCurrentVersion)
        {
            // For the current version, the envelope is rebuilt from constants and the parsed
            // manifest rather than taken from the raw JSON. The key is therefore computed over the
            // canonical form.
            envelope = new Dictionary<string, object>
            {
                [Envelope.CanonicalizationVersion] = CurrentCanonicalizationVersion,
                [Envelope.DecimalScale] = 100000000L,
                [Envelope.NumberFormat] = CanonicalNumberFormat,
                [Envelope.Result] = manifest,
            };
        }
        else
        {
            envelope = ProjectLegacyEnvelope(manifest);
        }
        // The number settings are checked after the manifest has been parsed. The scale must be
        // exactly 100000000, and the format must equal CanonicalNumberFormat.
        if (GetRequiredProperty(root, Envelope.DecimalScale).GetInt64() != 100000000L
            || GetString(root, Envelope.NumberFormat) != CanonicalNumberFormat)
            throw new InvalidDataException("Stored optimization backtest envelope has unsupported number settings.");
        // A manifest whose content differs from what produced the expected key yields a different
        // key here, and the ordinal comparison below rejects it.
        actualObjectiveKey = ComputeObjectiveKey(envelope);
        if (!string.Equals(
                expectedObjectiveKey,
                actualObjectiveKey,
                StringComparison.Ordinal))
            throw new InvalidDataException($"Stored optimization backtest '{expectedObjectiveKey}' envelope has an invalid objective key.");
    }

    internal sealed partial class ValueLookup : IDisposable
    {
        /// <summary>
        /// name appears only in error messages, to identify which lookup returned a bad row.
        /// </summary>
        private readonly string name;
        private readonly SqliteConnection connection;
        /// <summary>
        /// One prepared command is reused for every call. Only keyParameter is rebound each time.
        /// </summary>
        private readonly SqliteCommand command;
        private readonly SqliteParameter keyParameter;
        /// <summary>
        /// disposed is checked at the start of TryGetValue, so calls made after disposal throw
        /// ObjectDisposedException.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The key is normalized before binding, and only the first row is read. When no row
        /// exists, the method returns false with value 0.
        /// </summary>
        internal bool TryGetValue(string key, out double value)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            keyParameter.Value = ParameterComparer.NormalizeKey(key);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                value = 0d;
                return false;
            }
            // The row's first column must equal the normalized key. A row for another key is
            // treated as corrupt data rather than as a miss.
            if (!string.Equals(reader.GetString(0), ParameterComparer.NormalizeKey(key), StringComparison.Ordinal))
                throw new InvalidDataException($"Optimization lookup '{name}' returned a row for a different key.");
            // A null value column maps to double.MinValue. A return of true with double.MinValue
            // therefore means the key exists but has no stored value.
            value = reader.IsDBNull(1) ? double.MinValue : reader.GetDouble(1);
            return true;
        }
    }

    /// <summary>
    /// Record equality compares the byte arrays Digest and Checksum by reference, not by content,
    /// so two keys built from equal but separate arrays are unequal.
    /// </summary>
    private sealed record ResultCacheKey(
        int Rank,
        string Identifier,
        string Key,
        double? Score,
        OptimizationBacktestResultDto Result,
        byte[] Digest,
        byte[] Checksum);
}
