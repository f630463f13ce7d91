/*
 * Keeps a read-only map from exchange date to one trading session, and answers whether a UTC
 * instant falls inside a session. The constructor checks the dataset once and freezes the
 * sessions. GetSession and IsOpen then call RequireCoverage first, so a date outside the coverage
 * range throws instead of being treated as closed.
 */
using System.Collections.Frozen;

namespace WELVORO.Engine;

public sealed class EquitySessionCalendar
{
    private readonly FrozenDictionary<DateOnly, EquityTradingSession> _sessions;
    public DateOnly CoverageStart { get; }
    public DateOnly CoverageEnd { get; }
    public EquitySessionCalendar(EquitySessionCalendarDataset dataset)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        // The dataset needs a non-blank source and an absolute https URL, or it is rejected.
        if (string.IsNullOrWhiteSpace(dataset.Source) ||
            !Uri.TryCreate(dataset.SourceUrl, UriKind.Absolute, out var sourceEvidence) ||
            sourceEvidence.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Invalid equity session calendar dataset.");
        CoverageStart = dataset.CoverageStart;
        CoverageEnd = dataset.CoverageEnd;
        if (CoverageEnd < CoverageStart)
            throw new ArgumentException("Invalid equity session calendar dataset.");
        var byDate = new Dictionary<DateOnly, EquityTradingSession>();
        foreach (var session in dataset.Sessions)
        {
            // Each session must lie within coverage and use UTC-kind times with open before close.
            // Both its times must map to its own Date through IndexUniverse.ExchangeDate, and it
            // must be the only session for that date. A copy of the record is stored.
            if (session.Date < CoverageStart || session.Date > CoverageEnd ||
                session.OpenUtc.Kind != DateTimeKind.Utc || session.CloseUtc.Kind != DateTimeKind.Utc ||
                session.OpenUtc >= session.CloseUtc ||
                IndexUniverse.ExchangeDate(session.OpenUtc) != session.Date ||
                IndexUniverse.ExchangeDate(session.CloseUtc) != session.Date ||
                !byDate.TryAdd(session.Date, session with { })) throw new ArgumentException(nameof(Exception));
        }

        _sessions = byDate.ToFrozenDictionary();
    }

    public EquityTradingSession GetSession(DateOnly date)
    {
        RequireCoverage(date, date);
        // A date inside coverage that has no session, such as a closed day, yields null.
        return _sessions.GetValueOrDefault(date);
    }

    public bool IsOpen(DateTime utcTime)
    {
        var session = GetSession(IndexUniverse.ExchangeDate(utcTime));
        // The session is half-open, so an instant equal to CloseUtc counts as closed.
        return session is not null && utcTime >= session.OpenUtc && utcTime < session.CloseUtc;
    }

    public void RequireCoverage(DateOnly start, DateOnly end)
    {
        if (end < start || start < CoverageStart || end > CoverageEnd)
            throw new ArgumentOutOfRangeException(nameof(start), "Requested dates are outside the calendar coverage.");
    }
}
