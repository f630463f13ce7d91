/*
 * Turns trades, orders and instrument descriptions into positional object arrays, with decimals
 * and timestamps packed through PackDecimal and PackTimestamp against a caller-supplied epoch, and
 * reads scaled decimals and integer timestamps back from JSON. Rows are positional, so each
 * builder's column order is the format; some rows end in optional columns and so vary in length.
 * It also loads a history entry from a job folder, preferring a history.json summary over the
 * SQLite results database, and reads a single backtest payload from a per-job backtests.db inside
 * one transaction. Unknown codes, mismatched ids and malformed values raise InvalidDataException.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Models;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

public partial class OptimizationResultSerializer
{
    /// <summary>
    /// Builds a trade row of 21 fixed columns, then whatever AppendTradeOptionals adds from the
    /// futures contract, roll-leg flag, roll group and chart prices. Direction is -1 for Short and
    /// 1 for anything else, and IsOpen becomes 0 or 1.
    /// </summary>
    private static object[] TradeToRow(Trade t, DateTime epoch, BacktestInstrumentRequest instr)
    {
        // The account ids are compared ordinally, so they must match case for case; a trade from
        // another account or one missing either currency is rejected before any column is built.
        if (!string.Equals(t.ExecutionAccountId, instr.ExecutionAccountId, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(t.AccountCurrency)
            || string.IsNullOrWhiteSpace(t.ReportingCurrency))
            throw new InvalidDataException($"Trade {t.Id} does not match its instrument's execution account or lacks a currency.");
        return AppendTradeOptionals(new object[]
        {
            t.Id,
            instr.Id,
            t.ExecutionAccountId,
            instr.Symbol,
            t.Direction == TradeDirection.Short ? -1 : 1,
            PackTimestamp(t.EntryTime, epoch),
            PackDecimal(t.EntryPrice),
            PackTimestamp(t.ExitTime, epoch),
            PackDecimal(t.ExitPrice),
            PackDecimal(t.Quantity),
            t.AccountCurrency,
            PackDecimal(t.GrossProfit),
            PackDecimal(t.Commission),
            PackDecimal(t.Swap),
            PackDecimal(t.NetProfit),
            t.ReportingCurrency,
            PackDecimal(t.GrossProfitReportingCurrency),
            PackDecimal(t.CommissionReportingCurrency),
            PackDecimal(t.SwapReportingCurrency),
            PackDecimal(t.NetProfitReportingCurrency),
            t.IsOpen ? 1 : 0
        }, t.FuturesContract, t.IsRollLeg, t.RollGroupId, t.ChartEntryPrice, t.ChartExitPrice);
    }

    /// <summary>
    /// Builds an order row of 21 fixed columns plus a 22nd column holding 1 only for roll legs, so
    /// a 21-column row means the order is not a roll leg. Type and status go through their enum
    /// names, so they take the same mapping as the string-based DTO path below.
    /// </summary>
    private static object[] OrderToRow(Order o, DateTime epoch, BacktestInstrumentRequest instr)
    {
        var rec = new List<object>();
        rec.Add(o.Id);                              // Id
        rec.Add(instr.Id);                          // InstrumentId
        rec.Add(instr.Symbol);                      // Symbol
        rec.Add(o.Direction == OrderDirection.Short ? -1 : 1); // Direction
        rec.Add(ParseOrderType(o.Type.ToString())); // type
        rec.Add(NormalizeOrderStatus(o.Status.ToString())); // status
        rec.Add(PackDecimal(o.Quantity));            // Quantity
        rec.Add(PackDecimal(o.LimitPrice));          // LimitPrice
        rec.Add(PackDecimal(o.StopPrice));           // StopPrice
        rec.Add(PackTimestamp(o.SubmittedTime, epoch)); // SubmittedTime
        rec.Add(PackDecimal(o.FillPrice));           // FillPrice
        rec.Add(PackDecimal(o.FilledQuantity));      // FilledQuantity
        rec.Add(PackTimestamp(o.FilledTime, epoch)); // FilledTime
        rec.Add(PackTimestamp(o.CancelledTime, epoch)); // CancelledTime
        rec.Add(o.RejectReason);                    // RejectReason
        rec.Add(o.Tag);                             // Tag
        rec.Add(o.Label);                           // Label
        rec.Add(o.TargetPositionId);                // TargetPositionId
        rec.Add(PackTimestamp(o.TriggeredTime, epoch)); // TriggeredTime
        rec.Add(PackTimestamp(o.ExpirationTime, epoch)); // ExpirationTime
        rec.Add(PackTimestamp(o.ExpiredTime, epoch)); // ExpiredTime
        // Trailing optionals: only emit when set
        if (o.IsRollLeg) { rec.Add(1); } // IsRollLeg, 0/1

        return rec.ToArray();
    }

    /// <summary>
    /// Gives the same layout as OrderToRow, starting from the string-typed DTO. Any direction
    /// beginning with "Short", in any case, becomes -1; every other value, "Long" included, becomes
    /// 1.
    /// </summary>
    private static object[] BacktestOrderToRow(BacktestOrderDto o, DateTime epoch)
    {
        var rec = new List<object>();
        rec.Add(o.Id);
        rec.Add(o.InstrumentId);
        rec.Add(o.Symbol);
        rec.Add(o.Direction.StartsWith("Short", StringComparison.OrdinalIgnoreCase) ? -1 : 1);
        rec.Add(ParseOrderType(o.Type));
        rec.Add(NormalizeOrderStatus(o.Status));
        rec.Add(PackDecimal(o.Quantity));                          // Quantity
        rec.Add(PackDecimal(o.LimitPrice));                        // LimitPrice
        rec.Add(PackDecimal(o.StopPrice));                         // StopPrice
        rec.Add(PackTimestamp(o.SubmittedTime, epoch));            // SubmittedTime
        rec.Add(PackDecimal(o.FillPrice));                         // FillPrice
        rec.Add(PackDecimal(o.FilledQuantity));                    // FilledQuantity
        rec.Add(PackTimestamp(o.FilledTime, epoch));               // FilledTime
        rec.Add(PackTimestamp(o.CancelledTime, epoch));            // CancelledTime
        rec.Add(o.RejectReason);                                   // RejectReason
        rec.Add(o.Tag);                                            // Tag
        rec.Add(o.Label);                                          // Label
        rec.Add(o.TargetPositionId);                               // TargetPositionId
        rec.Add(PackTimestamp(o.TriggeredTime, epoch));            // TriggeredTime
        rec.Add(PackTimestamp(o.ExpirationTime, epoch));           // ExpirationTime
        rec.Add(PackTimestamp(o.ExpiredTime, epoch));              // ExpiredTime
        if (o.IsRollLeg) { rec.Add(1); }
        return rec.ToArray();
    }

    /// <summary>
    /// Matching ignores case after lowercasing. Three spellings of stop-limit all map to 3, so
    /// "StopLimit", "stop_limit" and "stop-limit" store the same code. A null or unlisted value
    /// throws rather than falling back to a default.
    /// </summary>
    private static int ParseOrderType(string? value)
    {
        return value?.ToLowerInvariant() switch
        {
            "market" => 0,
            "limit" => 1,
            "stop" => 2,
            "stoplimit" => 3,
            "stop_limit" => 3,
            "stop-limit" => 3,
            _ => throw new InvalidDataException($"Unknown backtest order type '{value}'.")
        };
    }

    /// <summary>
    /// Only codes 0 through 7 have labels; any other stored code throws.
    /// </summary>
    private static string MapCodeToLabel(int code)
    {
        return code switch
        {
            0 => "label0",
            1 => "label1",
            2 => "label2",
            3 => "label3",
            4 => "label4",
            5 => "label5",
            6 => "label6",
            7 => "label7",
            _ => throw new InvalidDataException($"Unknown persisted label code '{code}'.")
        };
    }

    /// <summary>
    /// The first column is the kind code 0, 1 or 2, which tells a reader which layout follows. Each
    /// kind uses only some of the parameters and ignores the rest. Rows are 18 columns for kind0,
    /// 13 for kind1 and 16 for kind2, and reference always follows the kind-specific columns, so it
    /// has no fixed position across kinds.
    /// </summary>
    private static object[] BuildInstrumentRow(string id, string kind, string reference,
        string field1, string field2, string field3, string field4, string field5, string field6,
        DateTime start, DateTime? end, decimal amount1, decimal amount2, string text, decimal amount3, decimal amount4,
        decimal? optional1, decimal? optional2, string label, string suffix,
        decimal? optional3, decimal? optional4, decimal? optional5, decimal? optional6, DateTime epoch)
    {
        // Kind is compared with ==, which is ordinal and case-sensitive, so "Kind0" falls through
        // to the throw.
        if (kind == "kind0")
        {
            return new object[]
            {
                0, id, field1, field2, field3, field4, field5, field6,
                PackTimestamp(start, epoch),
                PackDecimal(optional1),
                PackDecimal(optional2),
                label,
                PackDecimal(optional3),
                PackDecimal(optional4),
                PackDecimal(optional5),
                PackDecimal(optional6),
                reference,
                suffix
            };
        }
        if (kind == "kind1")
        {
            return new object[]
            {
                1, id, field1, field2, field3, field4, field5, field6,
                PackTimestamp(start, epoch),
                PackDecimal(amount1),
                PackDecimal(amount2),
                text,
                reference
            };
        }
        if (kind == "kind2")
        {
            return new object[]
            {
                2, id, field1, field2, field3, field4, field5, field6,
                PackTimestamp(start, epoch),
                PackTimestamp(end, epoch),
                PackDecimal(amount1),
                PackDecimal(amount2),
                text,
                PackDecimal(amount3),
                PackDecimal(amount4),
                reference
            };
        }
        throw new InvalidDataException($"Unknown instrument kind '{kind}'.");
    }

    /// <summary>
    /// Two forms are accepted. A JSON integer is divided by scale: 12345 with scale 100 gives
    /// 123.45. A JSON number with a fraction fails TryGetInt64 and throws.
    /// </summary>
    private static decimal ReadDecimal(JsonElement element, long scale)
    {
        if (element.ValueKind == JsonValueKind.Number)
        {
            if (!element.TryGetInt64(out var scaled))
                throw new InvalidDataException("Scaled decimal value is not an integer.");
            return (decimal)scaled / scale;
        }
        if (element.ValueKind == JsonValueKind.String)
        {
            var text = element.GetString();
            // A string is accepted only if it equals its own G29 formatting, so each value has a
            // single spelling. "1.5" passes, but "1.50" is rejected because it formats back as
            // "1.5".
            if (text != null
                && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                && string.Equals(text, value.ToString("G29", CultureInfo.InvariantCulture), StringComparison.Ordinal))
                return value;
        }
        throw new InvalidDataException("Decimal value is neither a scaled integer nor a canonical decimal string.");
    }

    /// <summary>
    /// The value must be a JSON integer. In binary mode it is decoded with DateTime.FromBinary and
    /// must carry Kind Utc. Otherwise it counts milliseconds since the Unix epoch, so 1000 is one
    /// second after it.
    /// </summary>
    private static DateTime ReadDateTime(JsonElement element, bool binary)
    {
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt64(out var raw))
            throw new InvalidDataException("Timestamp must be an integer.");
        try
        {
            if (binary)
            {
                var value = DateTime.FromBinary(raw);
                if (value.Kind != DateTimeKind.Utc)
                    throw new InvalidDataException("Binary timestamp is not UTC.");
                return value;
            }
            return DateTimeOffset.FromUnixTimeMilliseconds(raw).UtcDateTime;
        }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException("Timestamp is out of range.", ex);
        }
    }

    /// <summary>
    /// The folder name serves as the job id. A history.json summary takes precedence over the
    /// database. A missing database, a schema check other than 0, or no stored response each return
    /// null.
    /// </summary>
    private OptimizationHistoryEntry? LoadHistoryEntry(string folder)
    {
        var jobId = Path.GetFileName(folder);
        try
        {
            var summaryPath = Path.Combine(folder, "history.json");
            if (File.Exists(summaryPath))
                return ReadHistoryEntryFile(summaryPath);
            var dbPath = GetResultsDatabasePath(folder);
            if (!File.Exists(dbPath))
                return null;
            using var connection = SqliteSchemaChecker.OpenConnection(dbPath);
            var version = ReadSchemaVersion(connection, null);
            // The schema check runs before PrepareConnection and LoadResponse, so an incompatible
            // database is skipped without being prepared or read.
            if ((int)CheckSchemaVersion(connection, version) != 0)
                return null;
            PrepareConnection(connection);
            var response = LoadResponse(connection, jobId, null, null);
            if (response == null)
                return null;
            SerializeResponse(response, true);
            return ToHistoryEntry(response);
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            _logger.LogError(ex, "Failed to load optimization history entry {JobId}", jobId);
            return null;
        }
    }

    /// <summary>
    /// A missing backtests.db means no result and returns null. A store that exists but cannot be
    /// opened is wrapped as InvalidDataException, so callers can tell absence from corruption.
    /// </summary>
    private BacktestResultResponse? LoadLegacyBacktestResult(string jobId, string backtestId)
    {
        var dbPath = Path.Combine(GetJobFolder(jobId), "backtests.db");
        if (!File.Exists(dbPath))
            return null;
        SqliteConnection connection;
        try
        {
            connection = OpenDatabase(dbPath);
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            throw new InvalidDataException("Backtest store for job " + jobId + " could not be opened.", ex);
        }
        using (connection)
        using (var transaction = connection.BeginTransaction(true))
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT Payload FROM Backtests WHERE Id = @id";
            command.Parameters.AddWithValue("@id", backtestId);
            // Both a missing row and a non-blob Payload return null.
            if (command.ExecuteScalar() is not byte[] payload)
                return null;
            // Test hook that runs after the payload is read and before it is parsed.
            AfterBacktestHeaderReadForTesting?.Invoke();
            using var document = SqliteSchemaChecker.ReadJson<JsonDocument>(payload)
                ?? throw new InvalidDataException("Backtest " + backtestId + " has no readable payload.");
            // The payload's own Id must equal the requested id, so a row whose key and content
            // disagree is rejected.
            if (GetStringProperty(document.RootElement, "Id") != backtestId)
                throw new InvalidDataException("Backtest payload id does not match the requested backtest.");
            return ParseBacktestResponse(connection, document.RootElement, transaction);
        }
    }
}
