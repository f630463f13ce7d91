/*
 * Read side of the sent-alert history. Every read opens a connection to the sent_all view under
 * _sourceReadGate and maps rows through SentAlertSnapshot.Read, while settings saves take their
 * own gate. QueryAsync and FacetsAsync share BuildWhere, which adds the filter terms and binds
 * their values, so the count, the page and each facet apply identical filters. $now is bound on
 * every command that selects SelectColumns or filters by status. AttachLiveSessions stores the
 * live-session callbacks for the rest of the service.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using GlobalString = WELVORO.Api.Services.Resources.ProviderCatalog;
using Microsoft.Data.Sqlite;

namespace WELVORO.Api.Services.Notifications;

/// <summary>The history's reads: settings, pages, single alerts, their charts and the group facets.</summary>
public sealed partial class SentAlertService
{
    public SentAlertSettingsDto GetSettings() => _settings.Current;

    public async Task<SentAlertSettingsDto> SaveSettingsAsync(SentAlertSettingsDto settings, CancellationToken cancellationToken)
    {
        // Saves are serialised so that concurrent saves cannot interleave; GetSettings does not
        // take this gate.
        await _settingsGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await _settings.SaveSettingsAsync(settings, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _settingsGate.Release();
        }
    }

    /// <summary>Wires the live sessions: an alert source by session id, and the running successor of a stopped session.</summary>
    public void AttachLiveSessions(Func<string, (LiveSessionStatusResponse Status, LiveAlertSourceInfo Source)?> sessionSource, Func<string, string?> successorSource)
    {
        // Each call replaces any callbacks attached earlier.
        _sessionSource = sessionSource;
        _accountSource = successorSource;
    }

    /// <summary>The accounts an alert's actions may run on, as the reply processor reads them.</summary>
    public Task<AlertExecutionAccountsResponse> GetExecutionAccountsAsync(CancellationToken cancellationToken) =>
        _replies?.ReadExecutionAccountsAsync(cancellationToken) ?? Task.FromResult(new AlertExecutionAccountsResponse());

    /// <summary>
    /// One page of alerts that match the query, in its order; the offset is at least 0 and the
    /// limit between 1 and MaxPageSize.
    /// </summary>
    public async Task<SentAlertsResponse> QueryAsync(SentAlertQuery query, CancellationToken cancellationToken)
    {
        var now = _utcNow();
        // For example, offset -5 becomes 0, limit 0 becomes 1, and a limit above MaxPageSize is
        // cut down to MaxPageSize.
        var offset = Math.Max(0, query.Offset);
        var limit = Math.Clamp(query.Limit, 1, MaxPageSize);
        // This gate is shared with GetAsync, ChartAsync and FacetsAsync, so only one history read
        // runs at a time.
        await _sourceReadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var connection = Open();
            using var count = connection.CreateCommand();
            // The count and the page each get their own WHERE clause built on their own command,
            // because bound parameters belong to a command. Both are built from the same query and
            // the same now, so Total matches the paged filter.
            var where = BuildWhere(count, query, now);
            count.CommandText = "SELECT COUNT(*) FROM sent_all" + where;
            // Total counts every matching row, not just this page.
            var total = Convert.ToInt32(count.ExecuteScalar());
            using var page = connection.CreateCommand();
            page.CommandText = "SELECT " + SelectColumns + " FROM sent_all" + BuildWhere(page, query, now)
                + " ORDER BY " + BuildOrderClause(query, now) + " LIMIT $limit OFFSET $offset";
            page.Parameters.AddWithValue("$limit", limit);
            page.Parameters.AddWithValue("$offset", offset);
            var alerts = new List<SentAlertDto>();
            // Rows are read by column position, so SelectColumns must keep the order that
            // SentAlertSnapshot.Read expects.
            using (var reader = page.ExecuteReader())
                while (reader.Read())
                    alerts.Add(SentAlertSnapshot.Read(reader).ToDto());
            return new SentAlertsResponse { Alerts = alerts, Total = total, Offset = offset, Limit = limit };
        }
        finally
        {
            _sourceReadGate.Release();
        }
    }

    /// <summary>The alert with this id, or null when there is none.</summary>
    public async Task<SentAlertDto?> GetAsync(string id, CancellationToken cancellationToken)
    {
        await _sourceReadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT " + SelectColumns + " FROM sent_all WHERE id = $id";
            command.Parameters.AddWithValue("$id", id);
            // Bound in the same way as BuildWhere binds it, because this command also selects
            // SelectColumns.
            command.Parameters.AddWithValue("$now", _utcNow().ToString(GlobalString.DQ()));
            using var reader = command.ExecuteReader();
            // Only the first row is read, and an unknown id returns null.
            return reader.Read() ? SentAlertSnapshot.Read(reader).ToDto() : null;
        }
        finally
        {
            _sourceReadGate.Release();
        }
    }

    /// <summary>The chart captured with the alert, or null when it has none or is unknown.</summary>
    public async Task<NotificationChartCaptureRequest?> ChartAsync(string id, CancellationToken cancellationToken)
    {
        await _sourceReadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT chart_json FROM sent_all WHERE id = $id";
            command.Parameters.AddWithValue("$id", id);
            // An unknown id, or a NULL or empty chart_json, gives null. JSON is read with the web
            // defaults: camel-case names, matched case-insensitively.
            return command.ExecuteScalar() is string { Length: > 0 } json
                ? JsonSerializer.Deserialize<NotificationChartCaptureRequest>(json, JsonSerializerOptions.Web)
                : null;
        }
        finally
        {
            _sourceReadGate.Release();
        }
    }

    /// <summary>For each group column, the values the matching alerts hold and how many hold each.</summary>
    public async Task<SentAlertFacetsResponse> FacetsAsync(SentAlertQuery query, CancellationToken cancellationToken)
    {
        var now = _utcNow();
        var facets = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        await _sourceReadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var connection = Open();
            // One grouped query runs per group column, each with its own bound filter, and all of
            // them use the same now.
            foreach (var (key, column) in GroupColumns)
            {
                using var command = connection.CreateCommand();
                // The column name is interpolated from GroupColumns, not taken from the query;
                // filter values stay bound.
                command.CommandText = $"SELECT {column}, COUNT(*) FROM sent_all{BuildWhere(command, query, now)} GROUP BY {column}";
                var values = new Dictionary<string, int>(StringComparer.Ordinal);
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        values[reader.IsDBNull(0) ? "" : reader.GetValue(0).ToString()!] = reader.GetInt32(1);
                facets[key] = values;
            }
            return new SentAlertFacetsResponse { Facets = facets };
        }
        finally
        {
            _sourceReadGate.Release();
        }
    }

    /// <summary>The listing columns, with the button status read through its expiry rule.</summary>
    private static string SelectColumns => SentAllColumns.Replace(", button_status,", ", " + ButtonStatusExpression + ",", StringComparison.Ordinal);

    /// <summary>The query's filters as a WHERE clause; every value is bound, $now included.</summary>
    private static string BuildWhere(SqliteCommand command, SentAlertQuery query, DateTime now)
    {
        var terms = new List<string>();
        command.Parameters.AddWithValue("$now", now.ToString(GlobalString.DQ()));
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            // One $search parameter serves all four columns. The trimmed text is wrapped in %, so
            // "eur" matches anywhere in a value, and SQLite's LIKE ignores ASCII letter case by
            // default.
            terms.Add("(title LIKE $search OR message LIKE $search OR symbol LIKE $search OR alert_text LIKE $search)");
            command.Parameters.AddWithValue("$search", "%" + query.Search.Trim() + "%");
        }
        if (query.From is { } from)
        {
            // From is inclusive and To is exclusive. Both are compared as text in the same DQ
            // format that OnDelivered writes sent_at_utc with.
            terms.Add("sent_at_utc >= $from");
            command.Parameters.AddWithValue("$from", from.ToUniversalTime().ToString(GlobalString.DQ()));
        }
        if (query.To is { } to)
        {
            terms.Add("sent_at_utc < $to");
            command.Parameters.AddWithValue("$to", to.ToUniversalTime().ToString(GlobalString.DQ()));
        }
        if (!string.IsNullOrWhiteSpace(query.Symbol))
        {
            // Requires an exact match on the trimmed symbol.
            terms.Add("symbol = $symbol");
            command.Parameters.AddWithValue("$symbol", query.Symbol.Trim());
        }
        if (query.Statuses is { Count: > 0 } statuses)
        {
            // Each status gets its own numbered parameter, so two statuses give IN ($status0,
            // $status1).
            var names = statuses.Select((status, i) => "$status" + i).ToList();
            // Filters on the computed button status, not the stored column, so it matches the
            // status the listing shows after expiry.
            terms.Add(ButtonStatusExpression + " IN (" + string.Join(", ", names) + ")");
            for (var i = 0; i < statuses.Count; i++)
                command.Parameters.AddWithValue(names[i], statuses[i]);
        }
        // Terms are joined with AND behind a leading space, so the result appends directly after
        // "FROM sent_all". No filters gives an empty string.
        return terms.Count == 0 ? "" : " WHERE " + string.Join(" AND ", terms);
    }
}
