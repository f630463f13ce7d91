/*
 * Reads, validates and writes the per-batch status.json and history.json files under
 * storageRoot/batchId, and decodes datalist continuation cursors. The static Validate* helpers
 * each check one JSON object: its property names must come from a fixed list and each value must
 * have the expected kind. Every batch id is run through NameValidation.ValidateName before it is
 * joined into a path. The two save methods serialize outside the lock, then write files with
 * DurableAtomicFile while holding the lock from GetBatchLock, so status and history writes for the
 * same batch are serialized against each other. Each successful load or write of history.json is
 * passed to RememberHistoryFile.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.IO;
using App.Conversion;

namespace WELVORO.Api.Services;

public sealed partial class BatchOptimizationService : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Requires status.json to exist before sniffing its format, and returns early when
    /// DetectSnapshotFormat yields the enum's default value. LegacyPreSchema text is only checked
    /// with ValidateSnapshotText. Any other format ends in an exception: text that parses goes to
    /// InvalidSnapshot, and malformed JSON is wrapped in an InvalidDataException that names the
    /// batch.
    /// </summary>
    private PersistedBatchSnapshotFormat ResolveSnapshotFormat(string batchId)
    {
        NameValidation.ValidateName(batchId, nameof(batchId));

        string statusPath = Path.Combine(this.storageRoot, batchId, "status.json");
        if (!File.Exists(statusPath))
        {
            throw new InvalidDataException($"Batch '{batchId}' snapshot format cannot be resolved because status.json is missing.");
        }

        PersistedBatchSnapshotFormat format = DetectSnapshotFormat(statusPath, batchId);
        if (format == default)
        {
            return format;
        }

        string snapshotText = this.ReadSnapshotText(statusPath);
        if (format == PersistedBatchSnapshotFormat.LegacyPreSchema)
        {
            ValidateSnapshotText(snapshotText, batchId);
            return format;
        }

        try
        {
            using (JsonDocument document = JsonDocument.Parse(snapshotText))
            {
                throw InvalidSnapshot(batchId);
            }
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Batch '{batchId}' json is malformed.", ex);
        }
    }

    /// <summary>
    /// Checks one status object. Its property names must come from the listed set, summary and
    /// steps must be strings, and state must name a BatchWorkerSlotState. The four baseline numbers
    /// may be absent or null, and config_error_steps is read with the extra true argument. If state
    /// fails either enum check, the object is rejected with InvalidSnapshot.
    /// </summary>
    private static void ValidateStatusResponse(
        JsonElement element,
        string context)
    {
        EnsureAllowedProperties(element, context, ["summary", "steps", "state", "baseline_final_equity", "baseline_monthly_return_pct", "baseline_net_profit_total", "superseded_by_checkpoint_id", "baseline_profit_factor", "config_error_steps"]);
        ReadStringProperty(element, "summary", context);
        ReadStringProperty(element, "steps", context);

        BatchWorkerSlotState slotState;
        // Enum.TryParse is case-sensitive here and also accepts numeric strings. IsDefined then
        // rejects a number that matches no member: a state of "42" parses but fails unless 42 is a
        // declared value.
        if (Enum.TryParse<BatchWorkerSlotState>(ReadStringProperty(element, "state", context), ignoreCase: false, out slotState))
        {
            if (Enum.IsDefined(slotState))
            {
                ValidateOptionalNumber(element, "baseline_final_equity", context);
                ValidateOptionalNumber(element, "baseline_monthly_return_pct", context);
                ValidateOptionalNumber(element, "baseline_net_profit_total", context);
                ValidateOptionalNumber(element, "baseline_profit_factor", context);
                ValidateNullableElement(element.GetProperty("superseded_by_checkpoint_id"), context);
                ReadStringProperty(element, "config_error_steps", context, true);
                return;
            }
        }

        throw InvalidSnapshot(context);
    }

    /// <summary>
    /// Validates the numeric block of a snapshot. total_steps must read as an Int32 and must not be
    /// zero. The other counters, the balance, the winner index and scoring are optional numbers,
    /// and the dates and execution_stats may be null.
    /// </summary>
    private static void ValidateNumericFields(
        JsonElement element,
        string context)
    {
        EnsureAllowedProperties(element, context, ["total_steps", "score_method", "completed_steps", "baseline_net_profit_total", "initial_balance", "winner_index", "execution_stats", "backtest_start", "backtest_end", "leverage", "scoring", "warnings"]);

        if (ReadInt32Property(element, "total_steps", context) == 0)
        {
            throw InvalidSnapshot(context);
        }

        ValidateOptionalNumber(element, "completed_steps", context);
        ValidateOptionalNumber(element, "baseline_net_profit_total", context);
        ValidateOptionalNumber(element, "initial_balance", context);
        ValidateOptionalNumber(element, "winner_index", context);
        ValidateNullableElement(element.GetProperty("backtest_start"), context);
        ValidateNullableElement(element.GetProperty("backtest_end"), context);
        ValidateOptionalNumber(element, "scoring", context);
        ValidateNullableElement(element.GetProperty("execution_stats"), context);

        // leverage may be null. Otherwise it must be a JSON number that fits in an Int32 and is
        // not negative, so 2.5, -1 and "10" are all rejected while 0 and 50 pass.
        JsonElement leverage = element.GetProperty("leverage");
        if (leverage.ValueKind != JsonValueKind.Null
            && (leverage.ValueKind != JsonValueKind.Number || !leverage.TryGetInt32(out int leverageValue) || leverageValue < 0))
        {
            throw InvalidSnapshot(context);
        }

        ReadStringProperty(element, "warnings", context);
        ReadStringProperty(element, "score_method", context);
    }

    /// <summary>
    /// A null section is accepted as a whole and returns at once. When the section is present, it
    /// is checked property by property.
    /// </summary>
    private static void ValidateOptionalSection(
        JsonElement element,
        string context)
    {
        if (element.ValueKind == JsonValueKind.Null)
        {
            return;
        }

        // entry_protocol is optional, so its presence decides which allowed-name list applies and
        // whether it gets a number check. Every other listed property is checked whether or not
        // entry_protocol is there.
        bool hasEntryProtocol = element.TryGetProperty("entry_protocol", out JsonElement _);
        EnsureAllowedProperties(element, context, hasEntryProtocol
            ? ["completed_steps", "initial_balance", "execution_stats", "backtest_start", "backtest_end", "entry_protocol", "pending_distance", "trigger_pips", "leverage", "fallback_to_market", "offset"]
            : ["completed_steps", "initial_balance", "execution_stats", "backtest_start", "backtest_end", "pending_distance", "trigger_pips", "leverage", "fallback_to_market", "offset"]);
        ReadStringProperty(element, "completed_steps", context);
        ReadStringProperty(element, "initial_balance", context);
        ValidateNumberProperty(element, "execution_stats", context);
        ValidateNumberProperty(element, "backtest_start", context);
        ValidateNumberProperty(element, "backtest_end", context);

        if (hasEntryProtocol)
        {
            ValidateNumberProperty(element, "entry_protocol", context);
        }

        ValidateNumberProperty(element, "pending_distance", context);
        ValidateNumberProperty(element, "trigger_pips", context);
        ReadInt32Property(element, "leverage", context);
        ValidateBooleanProperty(element, "fallback_to_market", context);
        ValidateOptionalNumber(element, "offset", context);
    }

    /// <summary>
    /// Checks the per-strategy result block: two string identifiers, four values that must read as
    /// Int32, and a group of values that may be null or optional numbers.
    /// </summary>
    private static void ValidateLongFields(JsonElement element, string context)
    {
        EnsureAllowedProperties(element, context, ["strategy_id", "trigger_open_positions", "ending_balance", "ending_equity", "peak_equity", "max_drawdown", "max_drawdown_percent", "max_recovery_time_hours", "total_realized_pnl", "daily_return_percent", "average_holding_time_hours", "trading_days_meeting_threshold", "failed_trace_record_count", "failed_trace_steps", "planned_position_size_diagnostic_count", "planning_success_count", "planning_failure_attributable_count"]);
        ReadStringProperty(element, "strategy_id", context);
        ReadStringProperty(element, "trigger_open_positions", context);

        string[] countNames = ["ending_equity", "peak_equity", "average_holding_time_hours", "trading_days_meeting_threshold"];
        foreach (string countName in countNames)
        {
            ReadInt32Property(element, countName, context);
        }

        // ending_balance may be null. Otherwise it must be a non-negative number that fits in
        // Int64, so a value with a fractional part or a negative value is rejected.
        JsonElement endingBalance = element.GetProperty("ending_balance");
        if (endingBalance.ValueKind != JsonValueKind.Null
            && (endingBalance.ValueKind != JsonValueKind.Number || !endingBalance.TryGetInt64(out long endingBalanceValue) || endingBalanceValue < 0))
        {
            throw InvalidSnapshot(context);
        }

        ValidateNumberProperty(element, "max_drawdown", context);
        ValidateNumberProperty(element, "failed_trace_record_count", context);

        string[] nullableNames = ["max_drawdown_percent", "max_recovery_time_hours", "failed_trace_steps", "planned_position_size_diagnostic_count"];
        foreach (string nullableName in nullableNames)
        {
            ValidateNullableElement(element.GetProperty(nullableName), context);
        }

        ValidateOptionalNumber(element, "total_realized_pnl", context);
        ValidateOptionalNumber(element, "daily_return_percent", context);
        ValidateOptionalNumber(element, "planning_success_count", context);
        ValidateOptionalNumber(element, "planning_failure_attributable_count", context);
    }

    /// <summary>
    /// Returns null, rather than throwing, when either the batch directory or its history.json is
    /// missing. An entry that exists but fails to read, deserialize or validate surfaces as
    /// InvalidDataException.
    /// </summary>
    private BatchOptimizationHistoryEntry? LoadHistoryEntry(string batchId)
    {
        NameValidation.ValidateName(batchId, nameof(batchId));

        string batchDirectory = Path.Combine(this.storageRoot, batchId);
        if (!Directory.Exists(batchDirectory))
        {
            return null;
        }

        string historyPath = Path.Combine(batchDirectory, "history.json");
        if (!File.Exists(historyPath))
        {
            return null;
        }

        BatchOptimizationHistoryEntry historyEntry;
        try
        {
            Interlocked.Increment(ref this.completionCount);
            // A JSON literal null deserializes to null, and the ?? turns that into an
            // InvalidDataException. Only a validated entry reaches RememberHistoryFile.
            historyEntry = WelvoroJsonSerializer.Deserialize<BatchOptimizationHistoryEntry>(File.ReadAllText(historyPath), this.jsonReadOptions)
                ?? throw new InvalidDataException($"Batch '{batchId}' history deserialized to null.");
            ValidateHistoryEntry(historyEntry, batchId);
            this.RememberHistoryFile(historyEntry, historyPath);
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new InvalidDataException($"Batch '{batchId}' history is unreadable.", ex);
        }

        return historyEntry;
    }

    /// <summary>
    /// Decodes a cursor of the form unpadded base64url("1|ticks|name") into a ContinuationToken.
    /// Every decoding or validation failure is reported as an ArgumentException on the cursor
    /// parameter.
    /// </summary>
    private static ContinuationToken ParseContinuationToken(string cursor)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cursor, nameof(cursor));
        if (cursor.Length > 2048)
        {
            throw new ArgumentException("Invalid datalist continuation cursor.", nameof(cursor));
        }

        try
        {
            // Maps the URL-safe alphabet back to standard base64 and restores padding to a
            // multiple of four. A 6-character cursor gives (6+3)/4*4 = 8, so two '=' are appended;
            // a length already divisible by four gets none.
            string base64 = cursor.Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight((base64.Length + 3) / 4 * 4, '=');
            // A limit of 3 keeps any further '|' characters inside the third part rather than
            // producing more parts. The first part must be exactly "1" for the cursor to be
            // accepted.
            string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(base64))
                .Split('|', 3, StringSplitOptions.None);
            if (parts.Length != 3 || parts[0] != "1")
            {
                throw new FormatException();
            }

            long ticks;
            // NumberStyles.None allows digits only, with no sign, whitespace or separators. Ticks
            // must lie in 1..DateTime.MaxValue.Ticks, so "0" and "-5" both fail.
            if (!long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out ticks) || ticks <= 0 || ticks > DateTime.MaxValue.Ticks)
            {
                throw new FormatException();
            }

            NameValidation.ValidateName(parts[2], nameof(parts));

            if (string.IsNullOrWhiteSpace(parts[2]))
            {
                throw new FormatException();
            }

            return new ContinuationToken(ticks, parts[2]);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            throw new ArgumentException("Invalid datalist continuation cursor.", nameof(cursor), ex);
        }
    }

    /// <summary>
    /// Writes status.json and then history.json for one batch. Both payloads are validated and
    /// serialized before the lock is taken, so a serialization failure leaves the files untouched.
    /// </summary>
    private void SaveStatusResponse(BatchOptimizationStatusResponse status)
    {
        ValidateStatusForPersist(status, status.BatchId);
        BeforePersistBatchSnapshotForTesting?.Invoke(status);

        Interlocked.Increment(ref this.disposeFlag);
        string batchDirectory = Path.Combine(this.storageRoot, status.BatchId);
        Directory.CreateDirectory(batchDirectory);
        string statusPath = Path.Combine(batchDirectory, "status.json");
        byte[] statusBytes = WelvoroJsonSerializer.SerializeToUtf8Bytes(status, this.jsonWriteOptions);
        BatchOptimizationHistoryEntry historyEntry = CreateHistoryEntry(status);
        string historyPath = Path.Combine(batchDirectory, "history.json");
        byte[] historyBytes = WelvoroJsonSerializer.SerializeToUtf8Bytes(historyEntry, this.jsonWriteOptions);
        object batchLock = this.GetBatchLock(status.BatchId);
        bool lockTaken = false;
        try
        {
            // The ref lockTaken overload lets the finally block release the monitor only if it was
            // actually acquired.
            Monitor.Enter(batchLock, ref lockTaken);
            // status.json is written first and is not rolled back. If the history write then
            // fails, the new status stays on disk and the caller receives a
            // BatchPersistenceException. A failure while writing status.json itself is not
            // wrapped.
            DurableAtomicFile.WriteAllBytesAsync(statusPath, statusBytes).GetAwaiter().GetResult();
            try
            {
                BeforePersistBatchHistoryForTesting?.Invoke(historyEntry);
                DurableAtomicFile.WriteAllBytesAsync(historyPath, historyBytes).GetAwaiter().GetResult();
                this.RememberHistoryFile(historyEntry, historyPath);
            }
            catch (Exception ex)
            {
                throw new BatchPersistenceException(status.BatchId, ex);
            }
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(batchLock);
            }
        }
    }

    /// <summary>
    /// Rewrites history.json from the given status, but only for a batch whose status.json already
    /// exists. The whole file is replaced, not extended.
    /// </summary>
    private void SaveStatusHistory(BatchOptimizationStatusResponse status)
    {
        ValidateStatusForPersist(status, status.BatchId);
        string batchDirectory = Path.Combine(this.storageRoot, status.BatchId);
        // The status.json existence check runs before the lock is taken.
        if (!File.Exists(Path.Combine(batchDirectory, "status.json")))
        {
            throw new InvalidDataException($"Batch '{status.BatchId}' cannot append history because status.json is missing.");
        }

        BatchOptimizationHistoryEntry historyEntry = CreateHistoryEntry(status);
        string historyPath = Path.Combine(batchDirectory, "history.json");
        byte[] historyBytes = WelvoroJsonSerializer.SerializeToUtf8Bytes(historyEntry, this.jsonWriteOptions);
        object batchLock = this.GetBatchLock(status.BatchId);
        bool lockTaken = false;
        try
        {
            Monitor.Enter(batchLock, ref lockTaken);
            // If the file on disk already holds byte-for-byte the same serialized entry, the write
            // is skipped. The entry is still passed to RememberHistoryFile, just as after a real
            // write.
            if (File.Exists(historyPath))
            {
                byte[] existingBytes = File.ReadAllBytes(historyPath);
                if (MemoryExtensions.SequenceEqual(MemoryExtensions.AsSpan(existingBytes), historyBytes))
                {
                    this.RememberHistoryFile(historyEntry, historyPath);
                    return;
                }
            }

            BeforePersistBatchHistoryForTesting?.Invoke(historyEntry);
            DurableAtomicFile.WriteAllBytesAsync(historyPath, historyBytes).GetAwaiter().GetResult();
            this.RememberHistoryFile(historyEntry, historyPath);
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(batchLock);
            }
        }
    }
}
