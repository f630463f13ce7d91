using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>Updates of a saved session or portfolio by id, and the redacted copy of a record for answers.</summary>
public sealed partial class LiveSettingsStore
{
    /// <summary>
    /// Replaces the saved session's name and settings, keeping its id, type, creation time and the
    /// saved secrets of the same connection. Null for an unknown id; an id the store refuses is an
    /// ArgumentException, and a saved portfolio a LiveSavedSettingTypeMismatchException.
    /// </summary>
    public Task<LiveSavedSettingRecord?> UpdateSessionAsync(string id, string? name, LiveSessionStartRequest request, CancellationToken cancellationToken = default)
        => UpdateAsync(id, isPortfolio: false, existing => new LiveSavedSettingRecord
        {
            Id = existing.Id,
            Type = existing.Type,
            Name = RequireTradingSettingName(name, existing.Name),
            CreatedAtUtc = existing.CreatedAtUtc,
            UpdatedAtUtc = DateTime.UtcNow,
            Session = CloneSession(request, false, existing.Session),
            Portfolio = null,
            Children = existing.Children,
        }, cancellationToken);

    /// <summary>
    /// Replaces the saved portfolio's name and sessions; each session keeps the saved secrets of
    /// the session at its place when that has the same connection. Null for an unknown id.
    /// </summary>
    public Task<LiveSavedSettingRecord?> UpdatePortfolioAsync(string id, string? name, LivePortfolioStartRequest request, CancellationToken cancellationToken = default)
        => UpdateAsync(id, isPortfolio: true, existing => new LiveSavedSettingRecord
        {
            Id = existing.Id,
            Type = existing.Type,
            Name = RequireTradingSettingName(name, existing.Name),
            CreatedAtUtc = existing.CreatedAtUtc,
            UpdatedAtUtc = DateTime.UtcNow,
            Session = null,
            Portfolio = new LivePortfolioStartRequest
            {
                Name = request.Name,
                RunOn = request.RunOn,
                Sessions = request.Sessions.Select((session, index) =>
                    CloneSession(session, false, index < existing.Portfolio!.Sessions.Count ? existing.Portfolio.Sessions[index] : null)).ToList(),
            },
            Children = existing.Children,
        }, cancellationToken);

    /// <summary>A copy of the record, its children included, with every secret removed.</summary>
    public static LiveSavedSettingRecord RedactSecrets(LiveSavedSettingRecord record) => new()
    {
        Id = record.Id,
        Type = record.Type,
        Name = record.Name,
        CreatedAtUtc = record.CreatedAtUtc,
        UpdatedAtUtc = record.UpdatedAtUtc,
        Session = record.Session is null ? null : RedactSecrets(record.Session),
        Portfolio = record.Portfolio is null ? null : new LivePortfolioStartRequest
        {
            Name = record.Portfolio.Name,
            RunOn = record.Portfolio.RunOn,
            Sessions = record.Portfolio.Sessions.Select(RedactSecrets).ToList(),
        },
        Children = record.Children.Select(RedactSecrets).ToList(),
    };

    /// <summary>A session's request with the secrets of the first active session of the same connection.</summary>
    internal static LiveSessionStartRequest WithActiveSecrets(LiveSessionStartRequest request, IEnumerable<LiveSessionStartRequest> active)
        => active.FirstOrDefault(session => SameSessionConnection(request, session)) is { } running
            ? CloneSession(request, false, running)
            : request;

    private async Task<LiveSavedSettingRecord?> UpdateAsync(string id, bool isPortfolio,
        Func<LiveSavedSettingRecord, LiveSavedSettingRecord> update, CancellationToken cancellationToken)
    {
        if (!IsValidId(id))
            throw new ArgumentException("The saved setting id is not valid.", nameof(id));

        LiveSavedSettingRecord record;
        lock (_settingsGate)
        {
            var existing = GetRecords().FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
            if (existing is null)
                return null;
            if ((existing.Portfolio is not null) != isPortfolio)
                throw new LiveSavedSettingTypeMismatchException(isPortfolio
                    ? $"Saved setting '{id}' is a session; update it through the session route."
                    : $"Saved setting '{id}' is a portfolio; update it through the portfolio route.");
            record = update(existing);
        }

        record = await SaveRecordAsync(record, cancellationToken).ConfigureAwait(false);
        lock (_settingsGate)
        {
            PersistSettingRaw(record);
        }

        return record;
    }
}
