/*
 * Writes the live-trade audit records to SQLite: the strategy code snapshot on a strategy run,
 * links between internal trade ids and broker order, position and trade ids, recovery rows for
 * broker positions, and an append-only trade event log. Each method takes the shared gate lock,
 * opens its own connection through Open() and disposes it before releasing the lock, so writes
 * from one store instance run one at a time. The upserts key on the strategy run plus a trade or
 * position id, and repeated calls refine an existing row instead of adding another. Trade events
 * are deduplicated by event id and checked against a stored fingerprint.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradeAuditStore
{
    public void UpdateStrategyRunCodeSnapshot(string strategyRunId, string strategyCode, string strategyCodePath, string strategyCodeHash)
    {
        // The update is skipped only when all three values are blank; if any one is present, all
        // three columns are overwritten, so a blank path or hash passed with real code replaces
        // whatever was stored. A run id with no row leaves the table unchanged without error,
        // since the affected row count is ignored.
        if (string.IsNullOrWhiteSpace(strategyCode) && string.IsNullOrWhiteSpace(strategyCodePath) && string.IsNullOrWhiteSpace(strategyCodeHash)) return;
        lock (gate)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE strategy_runs SET strategy_code = @strategyCode, strategy_code_path = @strategyCodePath, strategy_code_hash = @strategyCodeHash, updated_at_utc = @updatedAtUtc WHERE strategy_run_id = @strategyRunId";
            command.Parameters.AddWithValue("@strategyRunId", strategyRunId);
            command.Parameters.AddWithValue("@strategyCode", DbValue(strategyCode));
            command.Parameters.AddWithValue("@strategyCodePath", DbValue(strategyCodePath));
            command.Parameters.AddWithValue("@strategyCodeHash", DbValue(strategyCodeHash));
            command.Parameters.AddWithValue("@updatedAtUtc", Utc(DateTime.UtcNow));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// A second call for the same run and trade id merges into the existing link: the COALESCE
    /// keeps stored broker ids when the new value is null. For example, a first call with order 500
    /// and no position, then one with position 900 and no order, leaves both 500 and 900. The
    /// broker label is always replaced, and session id, row id and created time keep their first
    /// values.
    /// </summary>
    public void UpsertTradeMapping(string strategyRunId, string sessionId, long welvoroTradeId, long? cTraderOrderId, long? cTraderPositionId, string? cTraderTradeId, string brokerLabel)
    {
        lock (gate)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
INSERT INTO trade_links (id, strategy_run_id, session_id, welvoro_trade_id, ctrader_order_id, ctrader_position_id, ctrader_trade_id, broker_label, created_at_utc, updated_at_utc)
VALUES (@id, @strategyRunId, @sessionId, @welvoroTradeId, @cTraderOrderId, @cTraderPositionId, @cTraderTradeId, @brokerLabel, @createdAtUtc, @updatedAtUtc)
ON CONFLICT(strategy_run_id, welvoro_trade_id) DO UPDATE SET
    ctrader_order_id = COALESCE(excluded.ctrader_order_id, trade_links.ctrader_order_id),
    ctrader_position_id = COALESCE(excluded.ctrader_position_id, trade_links.ctrader_position_id),
    ctrader_trade_id = COALESCE(excluded.ctrader_trade_id, trade_links.ctrader_trade_id),
    broker_label = excluded.broker_label,
    updated_at_utc = excluded.updated_at_utc;
""";
            // One timestamp feeds both created and updated so a new row starts with equal values;
            // on conflict only updated_at_utc takes it.
            var now = DateTime.UtcNow;
            // The new id is used only when a row is inserted; on conflict it is dropped and the
            // existing id stays.
            command.Parameters.AddWithValue("@id", Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@strategyRunId", strategyRunId);
            command.Parameters.AddWithValue("@sessionId", sessionId);
            command.Parameters.AddWithValue("@welvoroTradeId", welvoroTradeId);
            command.Parameters.AddWithValue("@cTraderOrderId", DbValue(cTraderOrderId));
            command.Parameters.AddWithValue("@cTraderPositionId", DbValue(cTraderPositionId));
            command.Parameters.AddWithValue("@cTraderTradeId", DbValue(cTraderTradeId));
            command.Parameters.AddWithValue("@brokerLabel", DbValue(brokerLabel));
            command.Parameters.AddWithValue("@createdAtUtc", Utc(now)); command.Parameters.AddWithValue("@updatedAtUtc", Utc(now));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// New rows start in state Unmapped with first_seen_at_utc set once. On a repeat sighting of
    /// the same run and position, a row already marked Closed keeps that state and any other state
    /// returns to Unmapped. Instrument, direction and label take the new values even when they are
    /// null.
    /// </summary>
    public void UpsertBrokerPositionRecovery(string strategyRunId, string sessionId, long brokerPositionId, string? instrument, string? direction, string? brokerLabel)
    {
        lock (gate)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
INSERT INTO broker_position_recoveries (id, strategy_run_id, session_id, ctrader_position_id, instrument, direction, broker_label, state, first_seen_at_utc, updated_at_utc)
VALUES (@id, @strategyRunId, @sessionId, @brokerPositionId, @instrument, @direction, @brokerLabel, 'Unmapped', @firstSeenAtUtc, @updatedAtUtc)
ON CONFLICT(strategy_run_id, ctrader_position_id) DO UPDATE SET
    instrument = excluded.instrument,
    direction = excluded.direction,
    broker_label = excluded.broker_label,
    state = CASE WHEN broker_position_recoveries.state = 'Closed' THEN broker_position_recoveries.state ELSE 'Unmapped' END,
    updated_at_utc = excluded.updated_at_utc;
""";
            var now = DateTime.UtcNow;
            command.Parameters.AddWithValue("@id", Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@strategyRunId", strategyRunId);
            command.Parameters.AddWithValue("@sessionId", sessionId);
            command.Parameters.AddWithValue("@brokerPositionId", brokerPositionId);
            command.Parameters.AddWithValue("@instrument", DbValue(instrument));
            command.Parameters.AddWithValue("@direction", DbValue(direction));
            command.Parameters.AddWithValue("@brokerLabel", DbValue(brokerLabel));
            command.Parameters.AddWithValue("@firstSeenAtUtc", Utc(now)); command.Parameters.AddWithValue("@updatedAtUtc", Utc(now));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Calls with a blank run id or a position id of zero or less return without touching the
    /// database; a matching row that is absent is not an error.
    /// </summary>
    public void DeleteBrokerPositionRecovery(string strategyRunId, long brokerPositionId)
    {
        if (string.IsNullOrWhiteSpace(strategyRunId) || brokerPositionId <= 0)
            return;

        lock (gate)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM broker_position_recoveries WHERE strategy_run_id = @strategyRunId AND ctrader_position_id = @brokerPositionId;";
            command.Parameters.AddWithValue("@strategyRunId", strategyRunId);
            command.Parameters.AddWithValue("@brokerPositionId", brokerPositionId);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Appends one audit event and makes retries with the same eventId idempotent: an identical
    /// replay is accepted silently, while a different payload under an existing id throws.
    /// </summary>
    public void LogTradeEvent(string strategyRunId, string sessionId, string portfolioId, string eventType, DateTime eventTimeUtc, string? instrument, string? direction, long welvoroTradeId, long? welvoroOrderId, long? cTraderOrderId, long? cTraderPositionId, string? cTraderTradeId, string? brokerLabel, decimal? quantityLots, long? volumeUnits, decimal? entryPrice, decimal? exitPrice, decimal? stopLoss, decimal? targetPrice, decimal? pnlAmount, string? pnlCurrency, string? brokerError, string? metadataJson, string? eventId = null)
    {
        // Only DateTimeKind.Utc passes; a Local or Unspecified value throws before the lock is
        // taken, even if it denotes the right instant.
        if (eventTimeUtc.Kind != DateTimeKind.Utc) throw new InvalidDataException("Trade event time must be UTC.");
        lock (gate)
        {
            // Without a caller-supplied eventId every call gets a fresh GUID, so a retry then
            // inserts a second row instead of being deduplicated.
            var id = string.IsNullOrWhiteSpace(eventId) ? Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture) : eventId;
            // The fingerprint covers every payload field but leaves out the event id and the
            // created time, so a replay at a later moment still matches the stored row. The array
            // order is part of the fingerprint, and any change to it makes previously stored rows
            // compare as different.
            var pending = ComputeRowHash(new object?[] { strategyRunId, sessionId, portfolioId, eventType, eventTimeUtc, instrument, direction, welvoroTradeId, welvoroOrderId, cTraderOrderId, cTraderPositionId, cTraderTradeId, brokerLabel, quantityLots, volumeUnits, entryPrice, exitPrice, stopLoss, targetPrice, pnlAmount, pnlCurrency, brokerError, metadataJson });
            using var connection = Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
INSERT OR IGNORE INTO trade_events (event_id, strategy_run_id, session_id, portfolio_id, event_type, event_time_utc, instrument, direction, welvoro_trade_id, welvoro_order_id, ctrader_order_id, ctrader_position_id, ctrader_trade_id, broker_label, quantity_lots, volume_units, entry_price, exit_price, stop_loss, target_price, pnl_amount, pnl_currency, broker_error, metadata_json, pending_fingerprint, created_at_utc)
VALUES (@id, @strategyRunId, @sessionId, @portfolioId, @eventType, @eventTime, @instrument, @direction, @welvoroTradeId, @welvoroOrderId, @cTraderOrderId, @cTraderPositionId, @cTraderTradeId, @brokerLabel, @quantityLots, @volumeUnits, @entryPrice, @exitPrice, @stopLoss, @targetPrice, @pnlAmount, @pnlCurrency, @brokerError, @metadataJson, @pendingFingerprint, @createdAtUtc);
""";
                command.Parameters.AddWithValue("@id", id); command.Parameters.AddWithValue("@strategyRunId", strategyRunId); command.Parameters.AddWithValue("@sessionId", sessionId); command.Parameters.AddWithValue("@portfolioId", DbValue(portfolioId)); command.Parameters.AddWithValue("@eventType", eventType); command.Parameters.AddWithValue("@eventTime", Utc(eventTimeUtc)); command.Parameters.AddWithValue("@instrument", DbValue(instrument)); command.Parameters.AddWithValue("@direction", DbValue(direction)); command.Parameters.AddWithValue("@welvoroTradeId", welvoroTradeId); command.Parameters.AddWithValue("@welvoroOrderId", DbValue(welvoroOrderId)); command.Parameters.AddWithValue("@cTraderOrderId", DbValue(cTraderOrderId)); command.Parameters.AddWithValue("@cTraderPositionId", DbValue(cTraderPositionId)); command.Parameters.AddWithValue("@cTraderTradeId", DbValue(cTraderTradeId)); command.Parameters.AddWithValue("@brokerLabel", DbValue(brokerLabel)); command.Parameters.AddWithValue("@quantityLots", DbValue(quantityLots)); command.Parameters.AddWithValue("@volumeUnits", DbValue(volumeUnits)); command.Parameters.AddWithValue("@entryPrice", DbValue(entryPrice)); command.Parameters.AddWithValue("@exitPrice", DbValue(exitPrice)); command.Parameters.AddWithValue("@stopLoss", DbValue(stopLoss)); command.Parameters.AddWithValue("@targetPrice", DbValue(targetPrice)); command.Parameters.AddWithValue("@pnlAmount", DbValue(pnlAmount)); command.Parameters.AddWithValue("@pnlCurrency", DbValue(pnlCurrency)); command.Parameters.AddWithValue("@brokerError", DbValue(brokerError)); command.Parameters.AddWithValue("@metadataJson", DbValue(metadataJson)); command.Parameters.AddWithValue("@pendingFingerprint", pending); command.Parameters.AddWithValue("@createdAtUtc", Utc(DateTime.UtcNow));
                // INSERT OR IGNORE reports zero rows when a constraint blocked the insert, so that
                // case is checked against the stored row instead of being treated as success.
                if (command.ExecuteNonQuery() == 0)
                {
                    using var existingCommand = connection.CreateCommand();
                    existingCommand.CommandText = "SELECT pending_fingerprint FROM trade_events WHERE event_id = @eventId;";
                    existingCommand.Parameters.AddWithValue("@eventId", id);
                    // The fingerprint is read back as a byte array; a null or non-blob value gives
                    // null here and is treated as a mismatch.
                    var existing = existingCommand.ExecuteScalar() as byte[];
                    // The insert is accepted as a replay only when a row with this event id exists
                    // and its bytes equal the new fingerprint; if no such row exists, or the bytes
                    // differ, an InvalidDataException names the event id.
                    if (existing == null || !existing.AsSpan().SequenceEqual(pending)) throw new InvalidDataException("SQLite refused to insert trade event " + id + ".");
                }
            }
        }
    }
}
