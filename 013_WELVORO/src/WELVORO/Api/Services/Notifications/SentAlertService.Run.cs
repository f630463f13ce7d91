/*
 * Handles the history's upkeep and writes. A background loop trims old rows and charts every
 * TrimInterval under _ioGate. OnDelivered turns delivered strategy envelopes into sent_alerts rows
 * under _writeGate and then broadcasts their id, while OnButtonsChanged broadcasts button changes.
 * Dispose unhooks both handlers and cancels _stopping, which ends the loop. SentAlertSnapshot.Read
 * turns a sent_all row into typed fields by column position, and SortExpression maps a sort name
 * to its view column.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using GlobalString = WELVORO.Api.Services.Resources.ProviderCatalog;
using Microsoft.Data.Sqlite;

namespace WELVORO.Api.Services.Notifications;

/// <summary>
/// The service's background trim, the recording of delivered algorithm alerts,
/// the button-change broadcasts, the sort columns and the snapshot a history row is read into.
/// </summary>
public sealed partial class SentAlertService
{
    /// <summary>The query's sort names and the view's columns they order by; other names sort by time.</summary>
    private static readonly Dictionary<string, string> SortColumns = new(StringComparer.Ordinal)
    {
        ["symbol"] = "symbol", ["timeframe"] = "timeframe", ["title"] = "title", ["source"] = "source_name",
        ["kind"] = "source_kind", ["direction"] = "direction", ["session"] = "session_id", ["algorithm"] = "algorithm",
        ["status"] = "button_status", ["delivery"] = "delivery_success", ["market"] = "market"
    };

    /// <summary>
    /// Cancelled only by Dispose. The trim loop's delay and gate wait both observe its token.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();

    public void Dispose()
    {
        // Unhooks the handlers before cancelling, so later deliveries and button changes no longer
        // reach this service.
        if (_deliveryFeed != null) _deliveryFeed.Delivered -= OnDelivered;
        if (_replies != null) _replies.ButtonsChanged -= OnButtonsChanged;
        // Cancelling wakes the trim loop from its delay or gate wait, and it then ends.
        _stopping.Cancel();
        // The timer field may be null, and it is disposed only when set.
        _algorithmSourceTimer?.Dispose();
    }

    /// <summary>
    /// Returns null for a null or unknown name. For example, "kind" gives source_kind and "price"
    /// gives null. Matching is ordinal, so "Symbol" is unknown.
    /// </summary>
    internal static string? SortExpression(string? column) =>
        column != null && SortColumns.TryGetValue(column, out var expression) ? expression : null;

    /// <summary>Trims the history to the retention settings every TrimInterval until the service is disposed.</summary>
    private async Task RunBackgroundLoopAsync()
    {
        // Cancellation from Dispose, during either the delay or the gate wait, ends the loop
        // without error.
        try
        {
            while (!_stopping.IsCancellationRequested)
            {
                // The first trim runs one full TrimInterval after the loop starts, not at once.
                await Task.Delay(TrimInterval, _stopping.Token).ConfigureAwait(false);
                // The trim holds _ioGate for the whole command, keeping it apart from other
                // holders of that gate.
                await _ioGate.WaitAsync(_stopping.Token).ConfigureAwait(false);
                try
                {
                    using var connection = Open();
                    using var command = connection.CreateCommand();
                    var now = _utcNow();
                    command.CommandText = GlobalString.bDn();
                    // The settings are read on every pass, so a change applies at the next trim.
                    // The row cut-off is RetentionDays before now and the chart cut-off is
                    // ChartRetentionDays before now; with 30 and 7 days, rows older than 30 days
                    // and charts older than 7 days fall behind them.
                    command.Parameters.AddWithValue(GlobalString.bBl(), now.AddDays(-_settings.Current.RetentionDays).ToString(GlobalString.DQ()));
                    command.Parameters.AddWithValue(GlobalString.bDO(), now.AddDays(-_settings.Current.ChartRetentionDays).ToString(GlobalString.DQ()));
                    command.ExecuteNonQuery();
                    // _lastTrimUtc is set only after the command succeeds, and it is written under
                    // _syncStateGate because other threads read it.
                    lock (_syncStateGate) _lastTrimUtc = now;
                }
                catch (SqliteException e)
                {
                    // A failed trim is logged, and the loop carries on to the next interval.
                    _logger?.LogWarning(e, "Sent alert history could not be trimmed.");
                }
                finally
                {
                    _ioGate.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Records a delivered algorithm alert as a history row, with each channel's result, and tells
    /// the terminals; other source kinds live in the background events database.
    /// </summary>
    private void OnDelivered(NotificationEnvelope envelope, IReadOnlyDictionary<string, string> results)
    {
        // Only strategy envelopes are recorded here; every other kind returns at once.
        if (envelope.SourceKind != NotificationEnvelope.KnownSourceKinds.Strategy) return;
        // The handler returns at once, and the database write runs on the thread pool.
        _ = Task.Run(async () =>
        {
            // A blank NotificationId gets a fresh 32-hex-digit id, so the row still has a key.
            var id = string.IsNullOrWhiteSpace(envelope.NotificationId) ? Guid.NewGuid().ToString("N") : envelope.NotificationId;
            // Waits without a token, so a write that is already queued still runs after Dispose.
            await _writeGate.WaitAsync().ConfigureAwait(false);
            try
            {
                using var connection = Open();
                using var command = connection.CreateCommand();
                // INSERT OR REPLACE lets a repeated id overwrite the earlier row. The source kind
                // is stored as 'algorithm', the deliveries, buttons and presses start as empty
                // lists, the button status starts as 'none', and had_refusal starts at 0.
                command.CommandText =
                    "INSERT OR REPLACE INTO sent_alerts (id, source_kind, sent_at_utc, source_id, session_id, symbol, timeframe, title, message, market,\n" +
                    "  alert_id, context_json, channels_json, delivery_json, delivery_success, delivery_message, deliveries_json, buttons_json, button_status, presses_json, had_refusal)\n" +
                    "VALUES ($id, 'algorithm', $sent, $source, $session, $symbol, $timeframe, $title, $message, $market,\n" +
                    "  $alert, $context, $channels, $delivery, $success, $deliveryMessage, '[]', '[]', 'none', '[]', 0)";
                command.Parameters.AddWithValue("$id", id);
                command.Parameters.AddWithValue("$sent", _utcNow().ToString(GlobalString.DQ()));
                // A missing value is bound as DBNull so that the column gets SQL NULL.
                command.Parameters.AddWithValue("$source", (object?)envelope.SourceId ?? DBNull.Value);
                command.Parameters.AddWithValue("$session", (object?)envelope.SourceSessionId ?? DBNull.Value);
                command.Parameters.AddWithValue("$symbol", (object?)envelope.Symbol ?? DBNull.Value);
                command.Parameters.AddWithValue("$timeframe", (object?)envelope.Timeframe ?? DBNull.Value);
                command.Parameters.AddWithValue("$title", envelope.Title);
                command.Parameters.AddWithValue("$message", envelope.Message);
                command.Parameters.AddWithValue("$market", (object?)envelope.Market ?? DBNull.Value);
                command.Parameters.AddWithValue("$alert", envelope.Id);
                command.Parameters.AddWithValue("$context", JsonSerializer.Serialize(envelope.Context));
                // Lists the names of the channels that have a result.
                command.Parameters.AddWithValue("$channels", JsonSerializer.Serialize(results.Keys));
                command.Parameters.AddWithValue("$delivery", JsonSerializer.Serialize(results));
                // Success needs at least one channel and an empty message from every channel. Both
                // channels empty gives 1; one empty and one "timeout" gives 0; no results at all
                // gives 0.
                command.Parameters.AddWithValue("$success", results.Count > 0 && results.Values.All(string.IsNullOrEmpty) ? 1 : 0);
                // Takes the first non-empty error message in the dictionary's enumeration order,
                // or NULL when every channel succeeded.
                command.Parameters.AddWithValue("$deliveryMessage", (object?)results.Values.FirstOrDefault(value => !string.IsNullOrEmpty(value)) ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
            catch (SqliteException e)
            {
                _logger?.LogWarning(e, "Sent alert {Id} could not be recorded.", id);
                // A failed write is logged and returns before the broadcast, so terminals hear
                // only about alerts that were recorded.
                return;
            }
            finally
            {
                _writeGate.Release();
            }
            // Broadcasts only after the write gate has been released.
            await BroadcastAsync(new SentAlertWsMessage { Id = id }).ConfigureAwait(false);
        });
    }

    /// <summary>Tells the terminals that an alert's buttons changed, so they read it again.</summary>
    private void OnButtonsChanged(string alertId) => _ = BroadcastAsync(new SentAlertWsMessage { Id = alertId });

    /// <summary>One history row, read in the column order of SentAllColumns.</summary>
    private sealed partial class SentAlertSnapshot
    {
        /// <summary>
        /// Empty rather than null when the stored id is NULL.
        /// </summary>
        public string Id = "";
        public string? SourceKind;
        /// <summary>
        /// DateTime.MinValue when the stored time is missing or cannot be parsed.
        /// </summary>
        public DateTime SentAtUtc;
        public string? SourceId;
        public string? SessionId;
        public string? InstanceKey;
        public string? Algorithm;
        public string Symbol = "";
        public string? Timeframe;
        public string? Title;
        public string? Message;
        public string? Headline;
        public string? Market;
        public string? AlertId;
        public string? EventId;
        public string? EventStatus;
        public string? AlertText;
        public string? SourceName;
        public string? Direction;
        public decimal? EntryPrice;
        public decimal? StopLoss;
        public decimal? TakeProfit;
        public string? Context;
        public List<string> Channels = [];
        public Dictionary<string, string> Delivery = new(StringComparer.Ordinal);
        /// <summary>
        /// Null when delivery_success is NULL; otherwise any nonzero value counts as true.
        /// </summary>
        public bool? DeliverySucceeded;
        public string? DeliveryMessage;
        public List<SentAlertMessageDto> Deliveries = [];
        public List<SentAlertButtonDto> Buttons = [];
        /// <summary>
        /// False for both NULL and zero.
        /// </summary>
        public bool ChartAvailable;
        public string? ButtonStatus;
        public DateTime? ButtonsExpireAtUtc;
        public string? PressedCode;
        public string? ButtonResult;
        public List<SentAlertPressDto> Presses = [];

        public static SentAlertSnapshot Read(SqliteDataReader row)
        {
            // Reads a column of any stored type as text, with NULL giving null.
            string? Text(int i) => row.IsDBNull(i) ? null : row.GetValue(i).ToString();
            // Converted with the invariant culture, so numbers read the same on any machine.
            decimal? Number(int i) => row.IsDBNull(i) ? null : Convert.ToDecimal(row.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
            // Text without an offset is taken as UTC, and a time with an offset is converted to
            // UTC, so parsed values always have UTC kind.
            DateTime? Time(int i) => Text(i) is { } value && DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var time) ? time : null;
            // Blank text and JSON null both fall back to the supplied empty value; malformed JSON
            // makes JsonSerializer throw.
            T Json<T>(int i, T fallback) where T : class => Text(i) is { Length: > 0 } json ? JsonSerializer.Deserialize<T>(json) ?? fallback : fallback;
            // Indexes 0 to 34 follow the order of SentAllColumns, and adding a column there shifts
            // them. The delivery map is rebuilt with an ordinal comparer, because a deserialised
            // dictionary uses the default comparer.
            return new SentAlertSnapshot
            {
                Id = Text(0) ?? "", SourceKind = Text(1), SentAtUtc = Time(2) ?? DateTime.MinValue, SourceId = Text(3), SessionId = Text(4),
                InstanceKey = Text(5), Algorithm = Text(6), Symbol = Text(7) ?? "", Timeframe = Text(8), Title = Text(9), Message = Text(10),
                Headline = Text(11), Market = Text(12), AlertId = Text(13), EventId = Text(14), EventStatus = Text(15), AlertText = Text(16),
                SourceName = Text(17), Direction = Text(18), EntryPrice = Number(19), StopLoss = Number(20), TakeProfit = Number(21),
                Context = Text(22), Channels = Json(23, new List<string>()),
                Delivery = new Dictionary<string, string>(Json(24, new Dictionary<string, string>()), StringComparer.Ordinal),
                DeliverySucceeded = row.IsDBNull(25) ? null : row.GetInt64(25) != 0, DeliveryMessage = Text(26),
                Deliveries = Json(27, new List<SentAlertMessageDto>()), Buttons = Json(28, new List<SentAlertButtonDto>()),
                ChartAvailable = !row.IsDBNull(29) && row.GetInt64(29) != 0, ButtonStatus = Text(30), ButtonsExpireAtUtc = Time(31),
                PressedCode = Text(32), ButtonResult = Text(33), Presses = Json(34, new List<SentAlertPressDto>())
            };
        }

        private static SentAlertMessageDto ToMessageDto(SentAlertMessageDto delivery) => delivery;
    }
}
