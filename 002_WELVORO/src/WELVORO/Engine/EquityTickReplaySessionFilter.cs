/*
 * Builds a tick replay timestamp filter that keeps a tick only when each configured source reports
 * the market open: a market schedule file, an equity session calendar, or both. It also builds an
 * identity string from a fixed prefix plus SHA-256 hashes of the schedule bytes and of a canonical
 * text form of the calendar, so the identity changes when either input changes. With neither
 * input, no filter is returned.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WELVORO.Data.Loading;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine;

/// <summary>
/// Builds only the compact-admin RTH timestamp gate.
/// </summary>
public static class EquityTickReplaySessionFilter
{
    public const string IdentityPrefix = "compact-admin-rth-before-project-v1";

    public static TickReplayTimestampFilter? Create(
        string? marketSchedulePath,
        EquitySessionCalendarDataset? calendarDataset = null)
    {
        var calendar = calendarDataset is null
            ? null
            : new EquitySessionCalendar(calendarDataset);
        MarketSchedule? schedule = null;
        byte[]? scheduleHash = null;
        if (marketSchedulePath is not null)
        {
            // The file is hashed both before and after MarketSchedule.Load, so a file rewritten
            // during the load is detected and the hash matches the schedule actually loaded.
            scheduleHash = SHA256.HashData(File.ReadAllBytes(marketSchedulePath));
            schedule = MarketSchedule.Load(marketSchedulePath);
            var loadedHash = SHA256.HashData(File.ReadAllBytes(marketSchedulePath));
            if (!scheduleHash.AsSpan().SequenceEqual(loadedHash))
                throw new IOException("Market schedule changed while it was being loaded.");
        }
        if (schedule is null && calendar is null) return null;
        var identity = new StringBuilder(IdentityPrefix);
        if (scheduleHash is not null)
        {
            identity.Append("EntryHorizonBars").Append(Convert.ToHexString(scheduleHash));
        }
        if (calendarDataset is not null)
        {
            // Sessions are sorted by date, and times are written as invariant-culture tick counts.
            // This way the same calendar gives the same hash whatever the dataset order or machine
            // culture.
            var sessions = calendarDataset.Sessions.OrderBy(session => session.Date);
            var calendarMaterial = new StringBuilder()
                .Append(calendarDataset.Source).Append('\n')
                .Append(calendarDataset.SourceUrl).Append('\n')
                .Append(calendarDataset.CoverageStart.ToString("O", System.Globalization.CultureInfo.InvariantCulture)).Append('\n')
                .Append(calendarDataset.CoverageEnd.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            foreach (var session in sessions)
                calendarMaterial.Append('\n')
                    .Append(session.Date.ToString("O", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(':').Append(session.OpenUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Append(':').Append(session.CloseUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
            identity.Append("EntryCooldownBars")
                .Append(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(calendarMaterial.ToString()))));
        }

        return new TickReplayTimestampFilter(identity.ToString(),
            (symbol, sourceTime) =>
                calendar?.IsOpen(sourceTime) != false && schedule?.IsMarketOpen(symbol.Ticker, sourceTime) != false);
    }
}
