using System.Globalization;
using WELVORO.Data.OrderFlow.Import;

namespace App.Collections;

/// <summary>
/// Columnar RichTradeTickFile reader.
///
/// The header row resolves column indices. Splitting builds a per-line
/// offsets and lengths index once; the typed accessors parse straight from
/// the line string with no per-cell allocation. "NaN", blanks, and an absent
/// or empty cell all read as null through the nullable decimal accessor.
/// </summary>
internal sealed class CsvRecordReader : IDisposable
{
	private readonly StreamReader reader;
    private readonly FileStream stream;
    private readonly int[] requiredCols;
    /// <summary>
    /// Rows are indexed up to 64 cells; any cells beyond that are ignored.
    /// </summary>
    private readonly int[] offsets = new int[64];
    private readonly int[] lengths = new int[64];
    private readonly string path;

    private string line = string.Empty;
    private long lineNo = 1;

    /// <summary>
    /// Opens the reader and resolves the required column names against the
    /// header row. Throws InvalidDataException naming the file when a
    /// required column is absent.
    /// </summary>
    public CsvRecordReader(string path, string[] required)
    {
        this.path = Path.GetFileName(path);
        this.reader = NinjaTraderExportLayout.OpenText(path, out this.stream);
        try
        {
            string headerLine = this.reader.ReadLine()
                ?? throw new InvalidDataException($"RichTradeTickFile {this.path} is empty");
            // Header names are trimmed and lower-cased, and matching is ordinal, so required names
            // must be given in lower case. When a name repeats, the first column wins. Header
            // cells are split on every comma without quote handling.
            List<string> names = [.. headerLine.Trim()
                .Split(',')
                .Select(static raw => raw.Trim().ToLowerInvariant())];
            this.requiredCols = [.. required.Select(ResolveColumn)];

            int ResolveColumn(string name)
            {
                int index = names.IndexOf(name);
                if (index < 0)
                {
                    throw new InvalidDataException(
                        $"RichTradeTickFile {this.path} missing column '{name}'");
                }
                return index;
            }
        }
        catch
        {
            // A throwing constructor hands no instance to the caller, so the reader is released
            // here.
            this.reader.Dispose();
            throw;
        }
    }

    /// <summary>Byte position of the underlying stream.</summary>
    public long Position => this.stream.Position;

    /// <summary>
    /// Reads the next line and indexes its cells. Returns false at end of
    /// file. Blank lines are skipped silently. Cells beyond the index
    /// capacity are ignored; cells missing from the row read as empty.
    /// </summary>
    public bool ReadRow()
    {
        while (true)
        {
            string? next = this.reader.ReadLine();
            if (next is null)
            {
                return false;
            }
            this.lineNo++;
            if (next.Length == 0)
            {
                continue;
            }
            this.line = next;
            int count = 0;
            int pos = 0;
            // Using <= lets a trailing comma yield a final empty cell: "a,b," gives three cells
            // and "a,b" gives two.
            while (pos <= next.Length && count < this.offsets.Length)
            {
                if (pos < next.Length && next[pos] == '"')
                {
                    int close = pos + 1;
                    while (close < next.Length)
                    {
                        // A doubled quote inside a quoted cell is an escaped quote and is stepped
                        // over. The cell text keeps both characters.
                        if (next[close] == '"' && (close + 1 >= next.Length || next[close + 1] != '"'))
                        {
                            break;
                        }
                        close += next[close] == '"' ? 2 : 1;
                    }
                    if (close >= next.Length)
                    {
                        throw QuoteError("unterminated quote");
                    }
                    this.offsets[count] = pos + 1;
                    this.lengths[count] = close - pos - 1;
                    count++;
                    pos = close + 1;
                    // After a quoted last cell, pos becomes Length + 1, which ends the loop
                    // without adding an empty cell.
                    if (pos >= next.Length || next[pos] == ',')
                    {
                        pos++;
                    }
                    else
                    {
                        throw QuoteError("text after closing quote");
                    }
                }
                else
                {
                    int comma = next.IndexOf(',', pos);
                    if (comma < 0)
                    {
                        comma = next.Length;
                    }
                    this.offsets[count] = pos;
                    this.lengths[count] = comma - pos;
                    count++;
                    pos = comma + 1;
                }
            }
            // Clears offsets left from a longer previous row, so columns missing from this row
            // read as empty instead of stale text.
            for (int rest = count; rest < this.offsets.Length; rest++)
            {
                this.offsets[rest] = 0;
                this.lengths[rest] = 0;
            }
            return true;
        }

        InvalidDataException QuoteError(string what) =>
            new($"RichTradeTickFile {this.path} line {this.lineNo}: {what}");
    }

    /// <summary>
    /// The trimmed text of a required column on the current row.
    /// </summary>
    public ReadOnlySpan<char> GetField(int index)
    {
        // The index is a position in the required-names array, not a file column.
        int col = this.requiredCols[index];
        return this.line.AsSpan(this.offsets[col], this.lengths[col]).Trim();
    }

    /// <summary>
    /// Long accessor. An integral value written as a decimal (for example
    /// "5.0") is accepted; any other non-integer text fails.
    /// </summary>
    public long GetLong(int index)
    {
        ReadOnlySpan<char> text = this.GetField(index);
        // Whitespace is already trimmed, so only a sign is allowed. "1,000" fails both parses.
        if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value))
        {
            return value;
        }
        // NumberStyles.Float accepts exponents, so "1e3" reads as 1000 and "5.0" as 5, while "5.5"
        // fails. A whole value outside the long range passes this check, and the cast then throws
        // OverflowException.
        if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal dec) ||
            dec != decimal.Truncate(dec))
        {
            throw NotNumeric(index);
        }
        return (long)dec;
    }

    /// <summary>
    /// Reads a column of UTC DateTime ticks, such as "TimeTicksUtc", as Unix milliseconds.
    /// </summary>
    public long GetUnixMilliseconds(int index) =>
        (this.GetLong(index) - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerMillisecond;

    /// <summary>Decimal accessor for required price columns.</summary>
    public decimal GetDecimal(int index)
    {
        if (!decimal.TryParse(this.GetField(index), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal value))
        {
            throw NotNumeric(index);
        }
        return value;
    }

    /// <summary>
    /// Nullable decimal accessor for the optional bid and ask. Null for a
    /// blank or absent cell, non-numeric text such as "NaN", or a value that
    /// is not positive.
    /// </summary>
    public decimal? GetNullableDecimal(int index)
    {
        ReadOnlySpan<char> text = this.GetField(index);
        // Decimal has no NaN, so "NaN" fails to parse and reads as null, the same as zero or a
        // negative price.
        if (text.IsEmpty ||
            !decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal value) ||
            value <= 0m)
        {
            return null;
        }
        return value;
    }

    public void Dispose() => this.reader.Dispose();

    private InvalidDataException NotNumeric(int index) =>
        new($"RichTradeTickFile {this.path} line {this.lineNo}: '{this.GetField(index)}' is not numeric");
}
