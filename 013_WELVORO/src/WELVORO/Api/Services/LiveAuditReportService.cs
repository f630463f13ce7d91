/*
 * Builds an audit report for one stored strategy run from its trade events, with no state kept
 * between calls. Calculate orders the events by event time and then by recorded time. From that
 * single list it derives five pass/fail checks and the summary counts, and returns them with the
 * run's identifiers. Two private helpers read a named long or decimal field from an event's
 * metadata JSON and return null for anything they cannot parse.
 */
using WELVORO.Api.Models;
using System.Globalization;
using System.Text.Json;

namespace WELVORO.Api.Services;

public static class LiveAuditReportService
{
    /// <summary>
    /// Audits a stored strategy run: its events belong to it and are unique, each close follows an
    /// open of the same broker position, the realized P&amp;L the events carry sums to the run's, and
    /// the run has no broker errors.
    /// </summary>
    public static LiveAuditReportResponse Calculate(LiveStrategyRunAuditDetailDto detail)
    {
        ArgumentNullException.ThrowIfNull(detail);
        var run = detail.StrategyRun;
        // The open/close pairing below depends on this order. EventCount counts this full list,
        // duplicates included.
        var events = detail.TradeEvents.OrderBy(e => e.EventTimeUtc).ThenBy(e => e.RecordedUtc).ToList();
        // Run ids are compared ordinally, so an id that differs only in case counts as foreign.
        var foreign = events.Where(e => !string.Equals(e.StrategyRunId, run.StrategyRunId, StringComparison.Ordinal)).Select(e => e.EventId).ToList();
        var duplicates = events.GroupBy(e => e.EventId, StringComparer.Ordinal).Where(group => group.Count() > 1).Select(group => group.Key).ToList();
        var opened = new HashSet<long>();
        var orphanCloses = new List<string>();
        // An event with no ExitPrice opens its position id, and an event with an ExitPrice closes
        // one. The set is never cleared, so once id 7 is open, any number of closes for 7 pass,
        // while a close for 9 with no earlier open is listed. Runs recovered from another run skip
        // this listing.
        foreach (var e in events.Where(e => e.CTraderPositionId is not null))
        {
            if (e.ExitPrice is null)
                opened.Add(e.CTraderPositionId!.Value);
            else if (!opened.Contains(e.CTraderPositionId!.Value) && run.RecoveredFromRunId is null)
                orphanCloses.Add(e.EventId);
        }
        // Missing P&L counts as zero, and the comparison below uses exact decimal equality, so
        // 10.00 against 10 passes while 10.01 against 10 fails.
        var eventPnl = events.Sum(e => e.PnlAmount ?? 0m);
        // Broker errors that are blank or only whitespace are not counted.
        var brokerErrors = events.Where(e => !string.IsNullOrWhiteSpace(e.BrokerError)).ToList();
        var checks = new List<LiveAuditCheck>
        {
            new("events belong to the run", foreign.Count == 0, foreign.Count == 0 ? null : string.Join(", ", foreign)),
            new("event ids are unique", duplicates.Count == 0, duplicates.Count == 0 ? null : string.Join(", ", duplicates)),
            new("each close follows its open", orphanCloses.Count == 0, orphanCloses.Count == 0 ? null : string.Join(", ", orphanCloses)),
            new("event P&L sums to the run's", eventPnl == run.RealizedPnl, eventPnl == run.RealizedPnl ? null : $"{eventPnl} against {run.RealizedPnl}"),
            new("no broker errors", brokerErrors.Count == 0, brokerErrors.Count == 0 ? null : string.Join("; ", brokerErrors.Select(e => e.BrokerError))),
        };
        return new LiveAuditReportResponse
        {
            StrategyRunId = run.StrategyRunId,
            SessionId = run.SessionId,
            Status = run.Status,
            EventCount = events.Count,
            RejectedOrders = events.Count(e => e.EventType == "orderRejected"),
            BrokerErrors = brokerErrors.Count,
            EventRealizedPnl = eventPnl,
            RecordedRealizedPnl = run.RealizedPnl,
            Checks = checks,
        };
    }

    /// <summary>
    /// Returns null for blank metadata, malformed JSON, a non-object root or a missing property. A
    /// number is read as a decimal and cast, so 12.9 becomes 12. A string is trimmed and must parse
    /// as an invariant integer, so " 42 " gives 42 and "4.2" gives null.
    /// </summary>
    private static long? GetLongMetadata(LiveTradeAuditEventDto eventDto, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(eventDto.MetadataJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(eventDto.MetadataJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty(propertyName, out var value))
            {
                return null;
            }

            if (value.ValueKind == JsonValueKind.Number)
            {
                // The range check keeps the cast from overflowing for values beyond the range of
                // long.
                return value.TryGetDecimal(out var number) &&
                       number >= long.MinValue &&
                       number <= long.MaxValue
                    ? (long)number
                    : null;
            }

            return value.ValueKind == JsonValueKind.String &&
                   long.TryParse(value.GetString()?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null in the same cases as GetLongMetadata. A string is parsed by its content and any
    /// other value by its raw JSON text. NumberStyles.Float allows a sign, a decimal point and an
    /// exponent, so 1e3 gives 1000, while true or "1,000" give null.
    /// </summary>
    private static decimal? GetDecimalMetadata(LiveTradeAuditEventDto eventDto, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(eventDto.MetadataJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(eventDto.MetadataJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty(propertyName, out var value))
            {
                return null;
            }

            var raw = value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : value.GetRawText();
            return decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
