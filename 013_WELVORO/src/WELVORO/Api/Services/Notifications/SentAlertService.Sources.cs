using WELVORO.Api.Models;

namespace WELVORO.Api.Services.Notifications;

/// <summary>The live fleet's alert sources: each session that has a source, with the last alert it sent.</summary>
public sealed partial class SentAlertService
{
    /// <summary>
    /// One entry per session that the sources name, in the order of the statuses; its last alert is
    /// the newest one stored under its session id, or null when it has sent none.
    /// </summary>
    public async Task<IReadOnlyList<LiveSessionAlertSource>> SourcesAsync(
        IReadOnlyList<LiveSessionStatusResponse> statuses,
        IReadOnlyDictionary<string, LiveAlertSourceInfo> sources,
        CancellationToken cancellationToken)
    {
        var results = new List<LiveSessionAlertSource>();
        await _sourceReadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var connection = Open();
            foreach (var status in statuses)
            {
                if (!sources.TryGetValue(status.Id, out var source))
                    continue;
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT " + SelectColumns + " FROM sent_all WHERE session_id = $session ORDER BY sent_at_utc DESC LIMIT 1";
                command.Parameters.AddWithValue("$session", status.Id);
                SentAlertDto? last = null;
                using (var reader = command.ExecuteReader())
                    if (reader.Read())
                        last = SentAlertSnapshot.Read(reader).ToDto();
                results.Add(new LiveSessionAlertSource(status.Id, source, last));
            }
        }
        finally
        {
            _sourceReadGate.Release();
        }
        return results;
    }
}

/// <summary>A live session's alert source and the last alert it sent.</summary>
public sealed record LiveSessionAlertSource(string SessionId, LiveAlertSourceInfo Source, SentAlertDto? LastAlert);
