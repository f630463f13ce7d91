/*
 * Helpers for the Massive archive service that validate stored receipts and JSON fields, merge and
 * clip per-security time windows, compute closed coverage ranges, and take a cross-process lock
 * per ticker. MergeSecurityWindows produces SecurityWindowGroup values, which ToSelectionWindow
 * converts one by one into archive selection windows. The two exception builders give parse
 * failures a consistent message that includes the day. All members except AcquireLockAsync are
 * static and rely only on their arguments, the clock and the market time zone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Concurrency;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;
using System.Text.Json;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService
{
    private static bool IsReceiptUsable(MassiveMarketArchiveReceipt receipt, DateTime dayUtc, (DateTime Start, DateTime End) bounds, string objectKey, long expectedRecords)
    {
        // Only version 2 receipts are checked field by field; any other version is rejected before
        // the other fields are read.
        if (receipt.Version != 2)
        {
            return false;
        }
        // Every descriptive field must match exactly and the stored size must be positive. A
        // negative expectedRecords skips the record-count check, so a caller that does not know
        // the count can still accept the receipt.
        return receipt.Provider == "Massive"
            && receipt.Transport == "fleet+projectx"
            && receipt.Dataset == "grouped-daily"
            && receipt.DayUtc == dayUtc
            && receipt.ObjectKey == objectKey
            && receipt.GzipValidationPolicy == "direct-overlap-candidate"
            && receipt.DateBasis == "session"
            && receipt.CoverageStartUtc == bounds.Start
            && receipt.CoverageEndUtc == bounds.End
            && receipt.StoredBytes > 0L
            && (receipt.Records == expectedRecords || expectedRecords < 0L)
            && !string.IsNullOrWhiteSpace(receipt.SourcePath);
    }

    private static bool IsSha256Hex2(string value)
    {
        if (value == null || value.Length != 64)
        {
            return false;
        }
        // Accepts upper- and lower-case hex, and exactly 64 characters.
        return value.All(Uri.IsHexDigit);
    }

    private static CompactTradeArchive.SelectionWindow ToSelectionWindow(SecurityWindowGroup window)
    {
        return new CompactTradeArchive.SelectionWindow(window.FromUtc, window.ToUtc, window.SecurityIdentity);
    }

    private static InvalidDataException CreateInvalidDateException(DateTime dayUtc, string detail)
    {
        return new InvalidDataException(Resources.Messages.bM() + dayUtc.ToString(Resources.Messages.W()) + Resources.Messages.bm() + detail + Resources.Messages.X());
    }

    private static List<SecurityWindowGroup> MergeSecurityWindows(IEnumerable<MassiveArchiveSecurityWindow> archiveSecurityWindows, DateTime fromUtc, DateTime toUtc)
    {
        List<SecurityWindowGroup> list = new List<SecurityWindowGroup>();
        // Only windows that overlap [fromUtc, toUtc) are kept, and they are sorted by start so
        // each one needs to be compared only with the last merged group.
        foreach (MassiveArchiveSecurityWindow window in from candidate in archiveSecurityWindows
                                                        where candidate.FromUtc < toUtc && candidate.ToUtc > fromUtc
                                                        orderby candidate.FromUtc, candidate.ToUtc
                                                        select candidate)
        {
            // Clipping keeps From before To, because the filter guarantees a real overlap with the
            // range.
            SecurityWindowGroup clipped = new SecurityWindowGroup(
                window.FromUtc > fromUtc ? window.FromUtc : fromUtc,
                window.ToUtc < toUtc ? window.ToUtc : toUtc,
                window.SecurityIdentity);
            if (list.Count <= 0)
            {
                list.Add(clipped);
                continue;
            }
            SecurityWindowGroup last = list[list.Count - 1];
            // A gap between the groups starts a new group. A window that starts exactly where the
            // last one ends falls through to the checks below.
            if (last.ToUtc < clipped.FromUtc)
            {
                list.Add(clipped);
                continue;
            }
            if (last.SecurityIdentity != clipped.SecurityIdentity)
            {
                // Different identities may only touch, as in [1,5) X followed by [5,8) Y; any real
                // overlap between them is treated as corrupt manifest data.
                if (last.ToUtc > clipped.FromUtc)
                {
                    throw new InvalidDataException("Archive manifest overlap has conflicting security identity bindings. binding-unresolved");
                }
                list.Add(clipped);
                continue;
            }
            // Same identity: [1,5) X and [3,8) X become [1,8) X, and a window nested inside the
            // group leaves it unchanged.
            if (clipped.ToUtc > last.ToUtc)
            {
                list[list.Count - 1] = last with { ToUtc = clipped.ToUtc };
            }
        }
        return list;
    }

    private static InvalidDataException CreateInvalidValueException(string field, DateTime dayUtc, string value)
    {
        return new InvalidDataException(Resources.Messages.bn() + field + Resources.Messages.bO() + dayUtc.ToString(Resources.Messages.W()) + Resources.Messages.bo() + value + Resources.Messages.X());
    }

    private static string ReadOptionalString(JsonElement element, string name, bool required = false)
    {
        JsonElement value;
        // A missing property and a JSON null are handled the same way.
        if (!element.TryGetProperty(name, out value) || value.ValueKind == JsonValueKind.Null)
        {
            if (required)
            {
                throw new InvalidDataException(string.Concat(Resources.Messages.bP(), name, Resources.Messages.X()));
            }
            return null;
        }
        if (value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException(string.Concat(Resources.Messages.bp(), name, Resources.Messages.X()));
        }
        // The value is trimmed before the length limit and blank checks, so surrounding spaces do
        // not count toward the 512-character limit.
        string text = value.GetString()?.Trim();
        if (text != null && text.Length > 512)
        {
            throw new InvalidDataException(string.Concat(Resources.Messages.bp(), name, Resources.Messages.X()));
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            if (required)
            {
                throw new InvalidDataException(string.Concat(Resources.Messages.bp(), name, Resources.Messages.X()));
            }
            return null;
        }
        return text;
    }

    private static MarketDataCoverageRange GetCoverageRange(Timeframe timeframe, DateTime fromUtc, DateTime toUtc)
    {
        // Ranges ending within the last seven market-local days get no coverage range. For daily
        // data the cutoff date is compared as is, and for other timeframes it is converted to UTC.
        DateTime today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, marketTimeZone).Date;
        DateTime cutoff = today.AddDays(-7.0);
        DateTime cutoffUtc = timeframe == Timeframe.Daily ? cutoff : TimeZoneInfo.ConvertTimeToUtc(cutoff, marketTimeZone);
        if (toUtc >= cutoffUtc)
        {
            return null;
        }
        TimeSpan step = timeframe.ToTimeSpan();
        long stepTicks = step.Ticks;
        // Rounds fromUtc up to the next step boundary. With hourly steps, 10:30 becomes 11:00 and
        // 11:00 stays 11:00.
        long startTicks = fromUtc.Ticks + (stepTicks - fromUtc.Ticks % stepTicks) % stepTicks;
        // toUtc is inclusive, so one tick is added before rounding down. With hourly steps, 14:20
        // becomes 14:00, and the range is 11:00 to one tick before 14:00. At the special
        // time-of-day value, the end is moved to the next midnight.
        long endTicks = toUtc.TimeOfDay.Ticks != 863999999990L ? toUtc.Ticks + 1L : toUtc.Date.AddDays(1.0).Ticks;
        endTicks -= endTicks % stepTicks;
        // No whole step fits in the range, so there is nothing to report.
        if (startTicks >= endTicks)
        {
            return null;
        }
        return new MarketDataCoverageRange(new DateTime(startTicks, DateTimeKind.Utc), new DateTime(endTicks - 1L, DateTimeKind.Utc));
    }

    private ValueTask<CrossProcessFileLock> AcquireLockAsync(string ticker, CancellationToken cancellationToken)
    {
        // The ticker is lowercased so that differently cased tickers share one lock. The call
        // waits until the lock is free or cancellation is requested.
        return CrossProcessFileLock.AcquireUntilAvailableAsync(Path.Combine(archiveRoot, Resources.Messages.bQ()), Resources.Messages.bq() + ticker.ToLowerInvariant(), cancellationToken);
    }
}
