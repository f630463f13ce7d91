/*
 * Turns trade archive CSV text into trade ticks and locates the per-day flat files they come from.
 * A header line is first mapped to a column layout: five named columns must exist, the rest are
 * optional and get -1 when absent, and the header's field count is kept for checking rows. Each
 * row is then parsed through the layout with invariant-culture helpers. Any malformed value raises
 * InvalidDataException instead of being skipped. A per-scope FileCache session is opened lazily
 * over the flat-file work directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using WELVORO.Core.MarketData;
using WELVORO.Massive.Models;
using WELVORO.Data.Loading;
namespace WELVORO.Massive;

/// <summary>
/// Integrated Massive.com data service.
/// Responsibilities: fetch Quotes, Trades, and Aggregates (OHLCV) for a given ticker and date.
/// </summary>
public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Creates a cache only when no ambient scope exists and returns it, so only the outermost
    /// caller gets something to dispose. Nested calls get null. Capacity is one more than the
    /// configured concurrent days but never below 2: a setting of 0 gives 2 and 3 gives 4.
    /// </summary>
    private IAsyncDisposable? TakeSession() {
        if (CurrentScope.Value == null)
        {
            CurrentScope.Value = new FileCache(FlatFileWorkDirectory, Math.Max(configuration.FlatFilesMaxConcurrentDays + 1, 2), logger, DelegateCache.Instance.ClearAmbientScope);
            return CurrentScope.Value;
        }
        return null;
    }

    private bool FlatFileExists(string subdirectory, DateTime day)
    {
        // The day is formatted twice, once for a folder and once for the file name before the
        // suffix. The invariant culture keeps the path the same whatever the thread culture is.
        return File.Exists(Path.Combine(
            archiveRoot,
            Resources.ArchiveLayout.bG(),
            Resources.ArchiveLayout.bg(),
            Resources.ArchiveLayout.Cg(),
            subdirectory,
            day.ToString(Resources.ArchiveLayout.CH(), CultureInfo.InvariantCulture),
            day.ToString(Resources.ArchiveLayout.W(), CultureInfo.InvariantCulture) + Resources.ArchiveLayout.Ch()));
    }

    private string FlatFileWorkDirectory => Path.Combine(archiveRoot, Resources.ArchiveLayout.bG(), Resources.ArchiveLayout.bg(), Resources.ArchiveLayout.CI());

    /// <summary>
    /// A negative index means the column was absent from the header. That case and a blank field
    /// both yield null, while a present negative number throws.
    /// </summary>
    private static long? ParseNonNegativeInt64Field(IReadOnlyList<string> fields, int index)
    {
        if (index < 0)
        {
            return null;
        }
        if (string.IsNullOrWhiteSpace(fields[index]))
        {
            return null;
        }
        long value = ParseInt64Field(fields, index, Resources.ArchiveLayout.Ci());
        if (value < 0L)
        {
            throw new InvalidDataException(Resources.ArchiveLayout.CJ());
        }
        return value;
    }

    /// <summary>
    /// Missing required columns throw with the full header in the message. Optional ones fall back
    /// to -1, which the optional parsers below read as absent.
    /// </summary>
    private static TradeRecord BuildColumnLayout(string headerLine)
    {
        List<string> header = SplitCsvFields(headerLine);
        Dictionary<string, int> columns = BuildHeaderIndex(header);
        int first = GetRequiredColumnIndex(columns, Resources.ArchiveLayout.Bw(), headerLine);
        int price = GetRequiredColumnIndex(columns, Resources.ArchiveLayout.CB(), headerLine);
        int size = GetRequiredColumnIndex(columns, Resources.ArchiveLayout.CC(), headerLine);
        int fourth = GetRequiredColumnIndex(columns, Resources.ArchiveLayout.Cc(), headerLine);
        int sip = GetRequiredColumnIndex(columns, Resources.ArchiveLayout.bx(), headerLine);
        return new TradeRecord(
            first,
            price,
            size,
            fourth,
            FindColumnIndex(columns, Resources.ArchiveLayout.CD()),
            FindColumnIndex(columns, Resources.ArchiveLayout.Cf()),
            FindColumnIndex(columns, Resources.ArchiveLayout.Cd()),
            FindColumnIndex(columns, Resources.ArchiveLayout.CE()),
            sip,
            FindColumnIndex(columns, Resources.ArchiveLayout.bY()),
            FindColumnIndex(columns, Resources.ArchiveLayout.by()),
            FindColumnIndex(columns, Resources.ArchiveLayout.CG()),
            header.Count);
    }

    /// <summary>
    /// Price must be strictly positive, so 0 throws as well as negatives. Conditions and correction
    /// are parsed before the quantity check because that check takes them as inputs. Its boolean
    /// result is not used here.
    /// </summary>
    private static MassiveTradeTick ParseTradeTick(IReadOnlyList<string> fields, TradeRecord columns, string ticker, DateTime timestampUtc)
    {
        decimal price = ParseDecimalField(fields, columns.Price, Resources.ArchiveLayout.CB());
        decimal size = ParseDecimalField(fields, columns.Size, Resources.ArchiveLayout.CC());
        if (price <= decimal.Zero)
        {
            throw new InvalidDataException(Resources.ArchiveLayout.Cj() + ticker + Resources.ArchiveLayout.CK());
        }
        IReadOnlyList<int> conditions = ParseIntArray(fields, columns.Conditions);
        int? correction = ParseOptionalInt32(fields, columns.Correction);
        MassiveTradeArchiveQuality.ValidateArchiveQuantity(size, conditions, correction, ticker);
        return new MassiveTradeTick(
            ticker,
            timestampUtc,
            price,
            size,
            conditions,
            correction,
            ParseOptionalInt32(fields, columns.Exchange),
            GetTrimmedValueAt(fields, columns.TradeId),
            ParseOptionalInt64(fields, columns.Sequence),
            ParsePositiveInt64Field(fields, columns.Sip, Resources.ArchiveLayout.bx()),
            ParseRequiredPositiveLong(fields, columns.Participant, Resources.ArchiveLayout.bY()),
            ParseRequiredNonNegativeLong(fields, columns.Trf, Resources.ArchiveLayout.by()),
            ParseOptionalInt32(fields, columns.TrfId));
    }

    /// <summary>
    /// A quantity that passes the archive check counts as valid. A failing one is fatal inside the
    /// regular US equity session and is only rejected (false) outside it.
    /// </summary>
    private static bool IsValidTrade(MassiveTradeTick trade)
    {
        if (!MassiveTradeArchiveQuality.ValidateArchiveQuantity(trade.Size, trade.Conditions, trade.Correction, trade.Ticker))
        {
            return true;
        }
        if (UsEquityCalendarRules.IsInRegularSession(trade.TimestampUtc))
        {
            throw new InvalidDataException(
                Resources.ArchiveLayout.Ck() + trade.Ticker +
                Resources.ArchiveLayout.CL() + trade.TimestampUtc.ToString(Resources.ArchiveLayout.aP()) +
                Resources.ArchiveLayout.Cl());
        }
        return false;
    }

    private static Dictionary<string, int> BuildHeaderIndex(IReadOnlyList<string> header)
    {
        // Lookups are case-insensitive. ToDictionary throws ArgumentException if two kept names
        // collide after normalization. Entries rejected by HasColumnName never become lookup keys.
        return header
            .Select<string, (string, int)>(DelegateCache.Instance.NormalizePair)
            .Where<(string, int)>(DelegateCache.Instance.HasColumnName)
            .ToDictionary<(string, int), string, int>(DelegateCache.Instance.ColumnName, DelegateCache.Instance.ColumnIndex, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Aliases are tried in order and the first match wins, so earlier aliases take priority. It
    /// returns -1 when none is present.
    /// </summary>
    private static int FindColumnIndex(IReadOnlyDictionary<string, int> columns, params string[] aliases)
    {
        for (int i = 0; i < aliases.Length; i++)
        {
            if (columns.TryGetValue(aliases[i], out int index))
            {
                return index;
            }
        }
        return -1;
    }

    private static int GetRequiredColumnIndex(IReadOnlyDictionary<string, int> columns, string name, string headerLine)
    {
        if (columns.TryGetValue(name, out int index))
        {
            return index;
        }
        throw new InvalidDataException(Resources.ArchiveLayout.CM() + name + Resources.ArchiveLayout.Cm() + headerLine);
    }

    /// <summary>
    /// The count must match exactly. The message quotes at most 120 characters of the line: a
    /// 300-character line is cut to 120, while a 50-character line is shown whole.
    /// </summary>
    private static void ValidateFieldCount(IReadOnlyList<string> fields, int expectedCount, string line)
    {
        if (fields.Count == expectedCount)
        {
            return;
        }
        throw new InvalidDataException(
            Resources.ArchiveLayout.CN() + fields.Count +
            Resources.ArchiveLayout.Cn() + expectedCount +
            Resources.ArchiveLayout.CO() + line.Substring(0, Math.Min(120, line.Length)) +
            Resources.ArchiveLayout.aA());
    }

    /// <summary>
    /// An index outside the row gives false rather than an exception. The comparison is ordinal and
    /// case-sensitive after trimming.
    /// </summary>
    private static bool FieldEquals(IReadOnlyList<string> fields, int index, string expected)
    {
        if (index < 0 || index >= fields.Count)
        {
            return false;
        }
        return string.Equals(fields[index].Trim(), expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only the first line is checked, and every later line passes. The text before the first comma
    /// is trimmed and stripped of quotes, so a first field written as "x" in quotes compares as x.
    /// A line with no comma, or one starting with a comma, fails.
    /// </summary>
    private static bool FirstFieldEquals(string line, int lineIndex, string expected)
    {
        if (lineIndex != 0)
        {
            return true;
        }
        int separator = line.IndexOf(',');
        if (separator <= 0)
        {
            return false;
        }
        return string.Equals(line.Substring(0, separator).Trim().Trim('"'), expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// NumberStyles.Float accepts a sign, a decimal point and an exponent, so "1.5e2" parses as
    /// 150. Thousands separators are rejected.
    /// </summary>
    private static decimal ParseDecimalField(IReadOnlyList<string> fields, int index, string name)
    {
        if (index >= 0 && index < fields.Count &&
            decimal.TryParse(fields[index].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal value))
        {
            return value;
        }
        throw new InvalidDataException(Resources.ArchiveLayout.Co() + name + Resources.ArchiveLayout.CP());
    }

    /// <summary>
    /// NumberStyles.Integer allows a sign and surrounding spaces but no decimal point, so "12.0"
    /// throws.
    /// </summary>
    private static long ParseInt64Field(IReadOnlyList<string> fields, int index, string name)
    {
        if (index >= 0 && index < fields.Count &&
            long.TryParse(fields[index].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
        {
            return value;
        }
        throw new InvalidDataException(Resources.ArchiveLayout.Co() + name + Resources.ArchiveLayout.Cp());
    }

    /// <summary>
    /// Zero is rejected along with negatives.
    /// </summary>
    private static long ParsePositiveInt64Field(IReadOnlyList<string> fields, int index, string name)
    {
        long value = ParseInt64Field(fields, index, name);
        if (value <= 0L)
        {
            throw new InvalidDataException(Resources.ArchiveLayout.Co() + name + Resources.ArchiveLayout.CQ());
        }
        return value;
    }

    /// <summary>
    /// An absent column, an index past the row end or a blank field gives null. Text that is not an
    /// int, including an overflow such as "3000000000", throws with the column index in the
    /// message.
    /// </summary>
    private static int? ParseOptionalInt32(IReadOnlyList<string> fields, int index)
    {
        if (index < 0 || index >= fields.Count)
        {
            return null;
        }
        string text = fields[index].Trim();
        if (text.Length == 0)
        {
            return null;
        }
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
        {
            return value;
        }
        throw new InvalidDataException(Resources.ArchiveLayout.Cq() + index + Resources.ArchiveLayout.CR());
    }

    /// <summary>
    /// Follows the same null and throw rules as the 32-bit version, but with a 64-bit range.
    /// </summary>
    private static long? ParseOptionalInt64(IReadOnlyList<string> fields, int index)
    {
        if (index < 0 || index >= fields.Count)
        {
            return null;
        }
        string text = fields[index].Trim();
        if (text.Length == 0)
        {
            return null;
        }
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
        {
            return value;
        }
        throw new InvalidDataException(Resources.ArchiveLayout.Cr() + index + Resources.ArchiveLayout.CR());
    }
}
