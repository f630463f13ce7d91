/*
 * Filters and sums manual trading sessions held as Snapshot records, and splits a lot change
 * across open lots. SelectActive and FindBySession both drop any session that HasMatchingEntry
 * reports as superseded. SumExposure counts running sessions first, then adds active manual ones.
 * A shared set of session ids keeps any session from being counted twice.
 */
namespace App.Conversion;

internal static class PositionQueries
{
    /// <summary>
    /// A session is superseded when a different manual session with the same strategy key started
    /// later, is terminally stopped and has a lot value. A blank key never matches.
    /// </summary>
    public static bool HasMatchingEntry(Snapshot summary, IReadOnlyList<Snapshot> sessions)
    {
        if(string.IsNullOrWhiteSpace(summary.StrategyKey)) return false;
        foreach(var existing in sessions)
        {
            if(string.Equals(existing.StrategyKey, summary.StrategyKey, StringComparison.Ordinal) &&
                existing.StartedAt > summary.StartedAt &&
                existing.IsManual &&
                existing.IsTerminalStopped &&
                existing.SignedLots.HasValue &&
                !string.Equals(existing.SessionId, summary.SessionId, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Active means manual, not stopped or stopping, holding a non-zero signed lot count, and not
    /// superseded.
    /// </summary>
    public static List<Snapshot> SelectActive(IReadOnlyList<Snapshot> sessions) =>
        sessions.Where(s => s.IsManual && !s.IsStoppedOrStopping && s.SignedLots.GetValueOrDefault() != 0m && !HasMatchingEntry(s, sessions)).ToList();

    public static Snapshot? FindBySession(IReadOnlyList<Snapshot> sessions, string sessionId)
    {
        if(string.IsNullOrWhiteSpace(sessionId)) return null;
        foreach(var session in sessions)
        {
            // Returns on the first manual, unstopped session with this id, even when it is
            // superseded. In that case the result is null and no later entry is checked.
            if(session.IsManual && !session.IsStoppedOrStopping && string.Equals(session.SessionId, sessionId, StringComparison.Ordinal))
                return HasMatchingEntry(session, sessions) ? null : session;
        }
        return null;
    }

    /// <summary>
    /// Totals the absolute lots on one side (sign +1 or -1), leaving out the excluded session.
    /// Example: running session A at +2 and active manual B at +3 with sign +1 give 5.
    /// </summary>
    public static decimal SumExposure(IReadOnlyList<Snapshot> sessions, string excludedSessionId, int sign)
    {
        if(sign == 0) return 0m;
        var exposure = 0m;
        var countedSessions = new HashSet<string>(StringComparer.Ordinal);
        foreach(var session in sessions)
        {
            if(!string.Equals(session.SessionId, excludedSessionId, StringComparison.Ordinal) && session.IsRunning)
            {
                var signedLots = session.SignedLots.GetValueOrDefault();
                if(Math.Sign(signedLots) == sign && countedSessions.Add(session.SessionId))
                {
                    exposure += Math.Abs(signedLots);
                }
            }
        }
        foreach(var session in SelectActive(sessions))
        {
            // The id is recorded before the exclusion check, so the excluded session is also
            // marked as seen.
            if(!countedSessions.Add(session.SessionId)) continue;
            if(!string.Equals(session.SessionId, excludedSessionId, StringComparison.Ordinal))
            {
                var signedLots = session.SignedLots.GetValueOrDefault();
                if(Math.Sign(signedLots) == sign) exposure += Math.Abs(signedLots);
            }
        }
        return exposure;
    }

    /// <summary>
    /// Works on a copy, so the caller's list is left unchanged.
    /// </summary>
    public static LotAllocation AllocateLots(IReadOnlyList<decimal> lots, decimal carried, decimal delta)
    {
        var remainingLots = new decimal[lots.Count];
        for(var i = 0; i < lots.Count; i++) remainingLots[i] = lots[i];
        if(delta == 0m) return new LotAllocation(remainingLots, carried);
        var remaining = Math.Abs(delta);
        // Only lots opposite to the delta are closed. A negative delta closes long lots, and a
        // positive one closes short lots.
        var closingSign = delta < 0m ? 1 : -1;
        for(var i = 0; i < remainingLots.Length && remaining > 0m; i++)
        {
            if(Math.Sign(remainingLots[i]) != closingSign) continue;
            var closed = Math.Min(Math.Abs(remainingLots[i]), remaining);
            remainingLots[i] -= closingSign * closed;
            remaining -= closed;
        }
        // Whatever the open lots could not absorb moves carried in the delta's direction. Example:
        // lots [3], delta -5 leave [0], and carried drops by 2.
        return new LotAllocation(remainingLots, carried + Math.Sign(delta) * remaining);
    }
}
