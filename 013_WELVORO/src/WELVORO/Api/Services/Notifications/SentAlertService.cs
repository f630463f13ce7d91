/*
 * Keeps a SQLite record of sent notifications and reads it back through one temporary view that
 * merges algorithm rows with rows from a second, background-events schema. The constructor creates
 * the data folder and builds a non-pooled connection string. It subscribes to the optional
 * delivery and button-change sources, prepares and trims the schema, and only then starts the
 * background loop. Every Open call makes a fresh connection and reruns a setup command containing
 * the events database path. Static helpers turn a SentAlertQuery into grouping and ordering SQL,
 * and resolve button and press state. Snapshots become DTOs, which are pushed to listeners through
 * an optional broadcast delegate whose failures are only logged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using GlobalString = WELVORO.Api.Services.Resources.ProviderCatalog;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WalkForwardAudit;

namespace WELVORO.Api.Services.Notifications;

public sealed partial class SentAlertService : IDisposable
{
    public const int SourceWindowDays = 7;
    public const int MaxPageSize = 1000;
    private static readonly TimeSpan AlgorithmSourceInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan TrimInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Reports 'expired' only when the stored status is active or refused, an expiry is set, and it
    /// is at or before the bound $now. For example, status 'active' expiring at 10:00 reads as
    /// 'expired' at 10:05 but stays 'active' at 09:59. Any other status passes through unchanged,
    /// so a query using this fragment must bind $now.
    /// </summary>
    private const string ButtonStatusExpression = "(CASE WHEN button_status IN ('active','refused') AND buttons_expire_at IS NOT NULL AND buttons_expire_at <= $now THEN 'expired' ELSE button_status END)";
    /// <summary>
    /// The chart is selected as the boolean chart_json IS NOT NULL rather than the stored blob, so
    /// list queries learn whether a chart exists without loading it.
    /// </summary>
    private const string SentAllColumns =
        "id, source_kind, sent_at_utc, source_id, session_id, instance_key, algorithm, symbol, timeframe, title, message,\n" +
        "headline, market, alert_id, event_id, event_status, alert_text, source_name, direction, entry_price, stop_loss,\n" +
        "take_profit, context_json, channels_json, delivery_json, delivery_success, delivery_message, deliveries_json,\n" +
        "buttons_json, chart_json IS NOT NULL, button_status, buttons_expire_at, pressed_code, button_result, presses_json";
    /// <summary>
    /// UNION ALL pairs the columns of both SELECTs by position, so both branches must keep the same
    /// count and order. Background events get ids prefixed 'bg:', which keeps them apart from
    /// algorithm ids. They also get fixed defaults: button status 'none', empty JSON arrays and
    /// objects, and had_refusal 0. Only 'algorithm' rows come from main.sent_alerts. As a TEMP view
    /// it lives on a single connection, hence IF NOT EXISTS.
    /// </summary>
    private const string CreateSentAllView =
        "CREATE TEMP VIEW IF NOT EXISTS sent_all AS\n" +
        "SELECT id, source_kind, sent_at_utc, source_id, session_id, instance_key, algorithm, symbol, timeframe, title, message,\n" +
        "       headline, market, alert_id, event_id, event_status, alert_text, source_name, direction, entry_price, stop_loss,\n" +
        "       take_profit, context_json, channels_json, delivery_json, delivery_success, delivery_message, deliveries_json,\n" +
        "       buttons_json, chart_json, button_status, buttons_expire_at, pressed_code, button_result, presses_json, had_refusal\n" +
        "FROM main.sent_alerts WHERE source_kind = 'algorithm'\n" +
        "UNION ALL\n" +
        "SELECT 'bg:' || e.id, 'background', e.triggered_at_utc, e.alert_id, NULL, NULL, NULL, e.symbol, e.timeframe, e.alert_name,\n" +
        "       e.message, e.headline, e.market, e.alert_id, e.id, e.status, COALESCE(e.headline, e.alert_name), e.alert_name,\n" +
        "       NULL, NULL, NULL, NULL, '{}', e.channels_json, e.delivery_json, e.delivery_success, '', '[]', '[]', e.chart_json,\n" +
        "       'none', NULL, NULL, NULL, '[]', 0\n" +
        "FROM bg.events e;";

    /// <summary>
    /// Key-to-column pairs, some using the same string for both parts. BuildGroupExpression reads
    /// only the first pair's Column directly; the other keys it handles map to fixed expressions.
    /// </summary>
    private static readonly (string Key, string Column)[] GroupColumns =
    {
        (GlobalString.aFO(), GlobalString.bDQ()),
        (GlobalString.JL(), GlobalString.JL()),
        (GlobalString.api(), GlobalString.api()),
        (GlobalString.bCp(), GlobalString.bDh()),
        (GlobalString.Tq(), GlobalString.bDI()),
        (GlobalString.bO(), GlobalString.bDq()),
        (GlobalString.bDg(), GlobalString.bDR()),
        (GlobalString.bDH(), GlobalString.bDr())
    };

    /// <summary>
    /// Name and definition pairs for columns added at startup. InitializeDatabase adds only the
    /// names missing from the current table, so new entries can be appended, but changing an
    /// existing definition has no effect on a table that already has that column.
    /// </summary>
    private static readonly (string Name, string Definition)[] MigrationColumns =
    {
        (GlobalString.bDS(), GlobalString.bDs()),
        (GlobalString.bCW(), GlobalString.bDT()),
        (GlobalString.RB(), GlobalString.bDT()),
        (GlobalString.bDt(), GlobalString.bDT()),
        (GlobalString.aFF(), GlobalString.bDT()),
        (GlobalString.bDU(), GlobalString.bDT()),
        (GlobalString.bDh(), GlobalString.bDT()),
        (GlobalString.bDI(), GlobalString.bDT()),
        (GlobalString.np(), GlobalString.bDT()),
        (GlobalString.@add(), GlobalString.bDu()),
        (GlobalString.aFH(), GlobalString.bDu()),
        (GlobalString.bDV(), GlobalString.bDu()),
        (GlobalString.bDv(), GlobalString.bDW()),
        (GlobalString.bDw(), GlobalString.bDX()),
        (GlobalString.bDx(), GlobalString.bDT()),
        (GlobalString.bDY(), GlobalString.bDT()),
        (GlobalString.bDy(), GlobalString.bDT()),
        (GlobalString.bDZ(), GlobalString.bDz()),
        (GlobalString.bdA(), GlobalString.bda())
    };

    private readonly string _dbPath;
    private readonly AlertHistorySettingsStore _settings;
    /// <summary>
    /// The gate counts limit how many callers hold each one at once: one for I/O and settings, four
    /// for source reads, two for writes.
    /// </summary>
    private readonly SemaphoreSlim _ioGate = new(1, 1);
    private readonly SemaphoreSlim _sourceReadGate = new(4, 4);
    private readonly SemaphoreSlim _writeGate = new(2, 2);
    private readonly SemaphoreSlim _settingsGate = new(1, 1);
    private readonly string _connectionString;
    private readonly string _eventDatabasePath;
    private readonly NotificationActionStore _actions;
    private readonly NotificationDeliveryFeed _deliveryFeed;
    private readonly NotificationReplyProcessor _replies;
    private readonly Func<WsMessage, Task> _broadcast;
    /// <summary>
    /// Keyed by ordinal, so source keys differing only in case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string SessionId, bool Refused)> _algorithmSources = new(StringComparer.Ordinal);
    private readonly object _algorithmSourceGate = new();
    private readonly Dictionary<string, bool> _pendingAlgorithmSources = new(StringComparer.Ordinal);
    private Func<string, (LiveSessionStatusResponse Status, LiveAlertSourceInfo Source)?>? _sessionSource;
    private Func<string, string?>? _accountSource;
    private readonly Func<DateTime> _utcNow;
    private readonly ILogger<SentAlertService>? _logger;
    private readonly object _syncStateGate = new();
    /// <summary>
    /// Stays at MinValue until InitializeDatabase records the startup trim time.
    /// </summary>
    private DateTime _lastTrimUtc = DateTime.MinValue;
    private Timer? _algorithmSourceTimer;
    private DateTime _lastSourceCatchUpUtc;

    /// <summary>
    /// Subscribing to delivery and button events happens before the schema is prepared. The
    /// background loop is started last, after InitializeDatabase has returned.
    /// </summary>
    internal SentAlertService(string dataFolder, NotificationActionStore actions,
        NotificationDeliveryFeed? deliveryFeed = null, NotificationReplyProcessor? replies = null,
        AlertHistorySettingsStore? history = null, Func<WsMessage, Task>? broadcast = null,
        Func<DateTime>? clock = null, ILogger<SentAlertService>? logger = null)
    {
        // The folder must exist before the database and event paths inside it are used.
        var folder = Path.Combine(dataFolder, GlobalString.bAw());
        FileStreams.EnsureFolder(folder);
        _dbPath = Path.Combine(folder, GlobalString.bcl());
        _settings = history ?? new AlertHistorySettingsStore(dataFolder, null);
        _eventDatabasePath = Path.Combine(folder, GlobalString.bcM());
        // With pooling off, each Open creates a new physical connection. ReadWriteCreate makes the
        // database file if it is missing.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = _dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString();
        _actions = actions;
        _deliveryFeed = deliveryFeed;
        if (_deliveryFeed != null) _deliveryFeed.Delivered += OnDelivered;
        _replies = replies;
        if (_replies != null) _replies.ButtonsChanged += OnButtonsChanged;
        _broadcast = broadcast;
        // An injected clock lets retention cutoffs and button expiry checks run against a fixed
        // time. Without one, DateTime.UtcNow is used.
        _utcNow = clock ?? (static () => DateTime.UtcNow);
        _logger = logger;
        InitializeDatabase();
        _ = Task.Run(() => RunBackgroundLoopAsync());
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using (var command = connection.CreateCommand())
        {
            // The path is rewritten by a string replacement before being concatenated into the
            // command text, because it is spliced in rather than bound as a parameter.
            var databasePath = _eventDatabasePath.Replace(GlobalString.CV(), GlobalString.bDi());
            command.CommandText = GlobalString.bDJ() + databasePath + GlobalString.bDj()
                + string.Format(CultureInfo.InvariantCulture, GlobalString.bDK(), GlobalString.bDk()) + GlobalString.bDL();
            command.ExecuteNonQuery();
            // Runs after every open, so the file's owner-only restriction is reapplied each time,
            // including right after the file is first created.
            FileStreams.RestrictToOwner(_dbPath);
        }
        return connection;
    }

    /// <summary>
    /// Order matters here: the base schema is created first, then the current columns are read,
    /// missing columns are added, a further command runs, and finally old rows are trimmed against
    /// the retention settings.
    /// </summary>
    private void InitializeDatabase()
    {
        using var connection = Open();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = GlobalString.bDl();
            command.ExecuteNonQuery();
        }

        var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = GlobalString.bDM();
            using var reader = command.ExecuteReader();
            while (reader.Read())
                existingColumns.Add(reader.GetString(1));
        }

        foreach (var (name, definition) in MigrationColumns.Where(column => !existingColumns.Contains(column.Name)))
        {
            using var ddl = connection.CreateCommand();
            ddl.CommandText = GlobalString.bDm() + name + GlobalString.BI() + definition + GlobalString.afx();
            ddl.ExecuteNonQuery();
        }

        using (var command = connection.CreateCommand())
        {
            command.CommandText = GlobalString.bDN();
            command.ExecuteNonQuery();
        }

        using (var command = connection.CreateCommand())
        {
            var now = _utcNow();
            command.CommandText = GlobalString.bDn();
            // The cutoff is now minus RetentionDays; with 30 days, rows older than 30 days before
            // the clock value fall before the cutoff. The chart cutoff uses ChartRetentionDays
            // separately, and both are passed as text in the catalog's date format.
            command.Parameters.AddWithValue(GlobalString.bBl(), now.AddDays(-_settings.Current.RetentionDays).ToString(GlobalString.DQ()));
            command.Parameters.AddWithValue(GlobalString.bDO(), now.AddDays(-_settings.Current.ChartRetentionDays).ToString(GlobalString.DQ()));
            command.ExecuteNonQuery();
            _lastTrimUtc = now;
        }
    }

    /// <summary>
    /// Builds a comma-joined ORDER BY list. The group expression comes first, then the primary
    /// sort, then each ThenBy key with a non-null column. Duplicate expressions are dropped via
    /// seen, so the first direction given for an expression wins. For example, Sort=X descending
    /// with ThenBy X ascending keeps only the descending X. Two time-based terms always end the
    /// list.
    /// </summary>
    internal static string BuildOrderClause(SentAlertQuery query, DateTime now)
    {
        var sorts = new List<(string Column, bool Descending)> { (query.Sort, query.Descending) };
        var orders = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string? timeDirection = null;
        var groupExpression = BuildGroupExpression(query);
        sorts.AddRange((query.ThenBy ?? new List<SentAlertSortKey>()).Where(k => k.Column != null).Select(k => (k.Column!, k.Descending)));
        if (groupExpression != null)
        {
            // The lK grouping is matched against a different sort column than its key. Other
            // groupings match a sort on the GroupBy key itself.
            var groupColumn = query.GroupBy == GlobalString.lK() ? GlobalString.bDA() : query.GroupBy;
            var groupSort = sorts.FirstOrDefault(sort => sort.Column == groupColumn);
            // With no matching sort, the group's direction flag is true only for the lK grouping;
            // otherwise the matching sort's direction is reused.
            var groupDescending = groupSort.Column == null ? query.GroupBy == GlobalString.lK() : groupSort.Descending;
            orders.Add(groupExpression + GlobalString.BI() + (groupDescending ? GlobalString.bDB() : GlobalString.bDa()));
            seen.Add(groupExpression);
        }

        foreach (var (column, descending) in sorts)
        {
            var direction = descending ? GlobalString.bDB() : GlobalString.bDa();
            var expression = SortExpression(column);
            // A null from SortExpression marks a time sort. The first such sort fixes the
            // direction of the final tiebreaker, and its own term is added at most once.
            if (expression == null)
            {
                timeDirection ??= direction;
                if (seen.Add(GlobalString.bDb())) orders.Add(GlobalString.bDC() + direction);
                continue;
            }
            if (!seen.Add(expression)) continue;
            orders.Add(expression + GlobalString.BI() + direction);
        }

        // Adds the default term only when no time sort already claimed that slot.
        if (seen.Add(GlobalString.bDb())) orders.Add(GlobalString.bDc());
        // Always last, so rows equal on every earlier term still get a stable order, defaulting to
        // the bDB direction.
        orders.Add(GlobalString.bDD() + (timeDirection ?? GlobalString.bDB()));
        return string.Join(GlobalString.BC(), orders);
    }

    /// <summary>
    /// Returns null for any key not matched below, which BuildOrderClause treats as no grouping.
    /// </summary>
    internal static string? BuildGroupExpression(SentAlertQuery query)
    {
        var groupBy = query.GroupBy;
        if (groupBy == GlobalString.lK())
            return GlobalString.bDd() + query.UtcOffsetMinutes.ToString(GlobalString.bDE()) + GlobalString.bDe();
        if (groupBy == GlobalString.aFO())
            return GroupColumns[0].Column;
        if (groupBy == GlobalString.JL())
            return GlobalString.bDF();
        if (groupBy == GlobalString.api())
            return GlobalString.bDf();
        if (groupBy == GlobalString.Tq())
            return GlobalString.bDG();
        return null;
    }

    /// <summary>
    /// Counts only presses with one of two outcomes, and collects distinct account keys, comparing
    /// case-insensitively and keeping first-seen order. A press without its own account falls back
    /// to the first non-blank account found on the buttons.
    /// </summary>
    private static (bool TargetPressed, int Count, List<string> Accounts) SummarizePresses(
        SentAlertSnapshot snapshot, string? normalizedTargetKey)
    {
        var buttonAccount = snapshot.Buttons.Select(button => button.TargetAccountKey)
            .FirstOrDefault(key => !string.IsNullOrWhiteSpace(key));
        var accounts = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var count = 0;
        var targetPressed = false;
        foreach (var press in snapshot.Presses)
        {
            var outcome = press.Outcome;
            if (outcome != GlobalString.bca() && outcome != GlobalString.bcB()) continue;
            count++;
            // Tries, in order, the normalized press key, the normalized button key, the raw press
            // key, then the raw button key.
            var key = LiveAccountKey.Normalize(press.TargetAccountKey) ?? LiveAccountKey.Normalize(buttonAccount) ?? press.TargetAccountKey ?? buttonAccount;
            // A qualifying press with no usable key is still counted but adds no account. So two
            // such presses plus one keyed press give a count of 3 and a single account.
            if (string.IsNullOrWhiteSpace(key)) continue;
            if (seen.Add(key)) accounts.Add(key);
            // A null target never matches, so targetPressed stays false.
            if (normalizedTargetKey != null && string.Equals(key, normalizedTargetKey, StringComparison.OrdinalIgnoreCase))
                targetPressed = true;
        }
        return (targetPressed, count, accounts);
    }

    /// <summary>
    /// Does nothing without a broadcast delegate. A failing listener is logged at debug level with
    /// the message Id and never reaches the caller.
    /// </summary>
    private async Task BroadcastAsync(SentAlertWsMessage message)
    {
        if (_broadcast == null) return;
        try
        {
            await _broadcast(message).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger?.LogDebug(e, GlobalString.EwV(), message.Id);
        }
    }

    /// <summary>
    /// Same contract as BroadcastAsync, with failures logged against the session id.
    /// </summary>
    private async Task BroadcastAlgorithmSourceAsync(string sessionId, string change, AlgorithmAlertSourceDto source)
    {
        if (_broadcast == null) return;
        try
        {
            await _broadcast(new AlgorithmAlertSourceWsMessage { SessionId = sessionId, Change = change, Source = source }).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger?.LogDebug(e, GlobalString.Ewv(), sessionId);
        }
    }

    /// <summary>
    /// Resolution follows a fixed precedence: a claimed state wins, then a refused one, then any
    /// state still open, then the latest expired state. The returned expiry is always the latest of
    /// all states, whichever state won.
    /// </summary>
    internal static (string State, DateTime? ExpiresAtUtc, string? Result, string?
        ResultMessage) ResolveButtonState(List<NotificationButtonState> states, bool hasButtons,
            DateTime now)
    {
        // Returning early here also keeps Max from running on an empty list.
        if (!hasButtons || states.Count == 0)
            return (GlobalString.FY(), null, null, null);
        var max = states.Max(s => s.ExpiresAtUtc);
        var claimed = states.FirstOrDefault(s => s.Status == GlobalString.bcu());
        if (claimed != null)
            return (GlobalString.bcu(), max, claimed.ClaimedWord, claimed.ResultMessage);
        var refused = states.FirstOrDefault(s => s.Status == GlobalString.bDo());
        if (refused != null)
            return (GlobalString.bDo(), max, refused.ClaimedWord, null);
        // Open means expiring strictly after now, so a state expiring exactly at now falls through
        // to the expired branch.
        var open = states.FirstOrDefault(s => s.ExpiresAtUtc > now);
        if (open != null)
            return (open.Presses.LastOrDefault()?.Outcome == GlobalString.bcV() ? GlobalString.bcV() : GlobalString.bcU(),
                max, null, open.ResultMessage);
        // OrderByDescending is stable, so among equal expiries the earliest one in the list is
        // taken.
        var latest = states.OrderByDescending(s => s.ExpiresAtUtc).First();
        var status = latest.Status;
        // Two stored statuses collapse into py, bcb is renamed to bDP, and anything else is
        // returned as stored.
        var state = status == GlobalString.ahR() || status == GlobalString.py() ? GlobalString.py()
            : status == GlobalString.bcb() ? GlobalString.bDP()
            : status;
        return (state, max, latest.ClaimedWord, latest.ResultMessage);
    }

    private sealed partial class SentAlertSnapshot
    {
        /// <summary>
        /// When no per-channel delivery map exists but a DeliveryMessage does, every channel is
        /// mapped to that one message. Channels must then hold no duplicates under ordinal
        /// comparison, or ToDictionary throws.
        /// </summary>
        public SentAlertDto ToDto()
        {
            return new SentAlertDto
            {
                Id = Id,
                SourceKind = SourceKind,
                SentAtUtc = SentAtUtc,
                Title = Title,
                Message = Message,
                Headline = Headline,
                Symbol = Symbol,
                Timeframe = Timeframe,
                Market = Market,
                SessionId = SessionId,
                InstanceKey = InstanceKey,
                Algorithm = Algorithm,
                AlertId = AlertId,
                EventId = EventId,
                EventStatus = EventStatus,
                SourceName = SourceName,
                Direction = Direction,
                EntryPrice = EntryPrice,
                StopLoss = StopLoss,
                TakeProfit = TakeProfit,
                Context = Context,
                Channels = Channels,
                Delivery = Delivery.Count > 0 || DeliveryMessage == null
                    ? Delivery
                    : Channels.ToDictionary(channel => channel, _ => DeliveryMessage, StringComparer.Ordinal),
                DeliverySucceeded = DeliverySucceeded,
                DeliveryMessage = DeliveryMessage,
                Messages = Deliveries.Select(ToMessageDto).ToList(),
                ChartAvailable = ChartAvailable,
                Buttons = Buttons,
                ButtonStatus = ButtonStatus,
                ButtonsExpireAtUtc = ButtonsExpireAtUtc,
                PressedCode = PressedCode,
                ButtonResult = ButtonResult,
                Presses = Presses
            };
        }
    }
}
