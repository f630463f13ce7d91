/*
 * Parses uploaded CSV text into instrument import rows. It first splits the text into physical
 * records, tracking the source line each record starts on. It then picks a delimiter and looks for
 * known symbol, name, ISIN, CUSIP and exchange headers in the first record. Each later record is
 * split into fields, and a CUSIP is checked or derived from the ISIN. When no identifying header
 * is found, the first two columns are read as symbol and name.
 */
using System.Linq;
using System.Text;
using WELVORO.Api.Services.Fundamentals;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Services.Instruments;

public sealed partial class InstrumentGroupImportService(
    InstrumentGroupStore store,
    Microsoft.Extensions.Options.IOptions<WELVORO.Core.Configuration.WelvoroConfiguration> configuration,
    WELVORO.Core.Security.IBrokerCredentialService brokerCredentialService,
    Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
{
    private readonly InstrumentGroupStore store = store;
    private readonly WELVORO.Api.Services.Fundamentals.MassiveFundamentalsService fundamentalsService =
        new WELVORO.Api.Services.Fundamentals.MassiveFundamentalsService(configuration, brokerCredentialService, loggerFactory);
    private readonly Microsoft.Extensions.Options.IOptions<WELVORO.Core.Configuration.WelvoroConfiguration> configuration = configuration;
    private readonly WELVORO.Core.Security.IBrokerCredentialService brokerCredentialService = brokerCredentialService;
    private readonly Microsoft.Extensions.Logging.ILoggerFactory loggerFactory = loggerFactory;

    /// <summary>
    /// Byte limit of 4 * 1024 * 1024 = 4,194,304 bytes.
    /// </summary>
    public const int MaximumCsvBytes = 4 * 1024 * 1024;
    public const int MaximumRows = 20000;
    private const int MaximumHeaderScanRows = 500;

    /// <summary>
    /// Each header array lists alternative header texts for one field. FindField compares them with
    /// headers that have been trimmed and lower-cased.
    /// </summary>
    private static readonly string[] SymbolHeaders =
    [
        Localization.Messages.JL(), Localization.Messages.BYp(), Localization.Messages.bfr(), Localization.Messages.adA()
    ];

    private static readonly string[] NameHeaders =
    [
        Localization.Messages.RB(), Localization.Messages.Fp(), Localization.Messages.FP(), Localization.Messages.bfS(),
        Localization.Messages.bfs()
    ];

    private static readonly string[] IsinHeaders = [Localization.Messages.tv()];

    private static readonly string[] CusipHeaders = [Localization.Messages.bfT()];

    private static readonly string[] ExchangeHeaders =
    [
        Localization.Messages.jc(), Localization.Messages.bft(), Localization.Messages.bfU(), Localization.Messages.BQl(),
        Localization.Messages.bAf()
    ];

    private static readonly HashSet<string> InvalidValues = new(StringComparer.Ordinal)
    {
        Localization.Messages.bfu(), Localization.Messages.bfV(), Localization.Messages.bfv(), Localization.Messages.bfW(),
        Localization.Messages.bfw(), Localization.Messages.bfU(), Localization.Messages.bfX(), Localization.Messages.bfx(),
        Localization.Messages.bfY(), Localization.Messages.bfy(), Localization.Messages.bfZ(), Localization.Messages.rR(),
        Localization.Messages.bfz(), Localization.Messages.Bxz(), Localization.Messages.bGA(), Localization.Messages.bGa(),
        Localization.Messages.BYT(), Localization.Messages.bGB(), Localization.Messages.bGb(), Localization.Messages.bGC(),
        Localization.Messages.bGc(), Localization.Messages.bGD(), Localization.Messages.aFR(), Localization.Messages.Bow(),
        Localization.Messages.bGd(), Localization.Messages.bGE(), Localization.Messages.bGe(), Localization.Messages.aQY(),
        Localization.Messages.bGF(), Localization.Messages.bGf(), Localization.Messages.bGG(), Localization.Messages.bGg()
    };

    /// <summary>
    /// Returns an empty result when the text holds no records after leading blank records are
    /// removed. Otherwise it returns one ImportRow for each non-blank data record.
    /// </summary>
    internal static ParseResult ParseGroups(string csvContents)
    {
        // Stripping the byte-order mark keeps it from becoming part of the first header, which
        // would stop that header from matching.
        var rows = ParseCsvRows(csvContents.TrimStart('\uFEFF'));
        if (rows.Count == 0)
        {
            return new ParseResult(Array.Empty<ImportRow>());
        }

        // The delimiter is chosen from at most the first 20 records, so the header row and a
        // sample of data rows decide it together.
        var delimiter = DetectDelimiter(rows.Take(20).Select(row => row.Item2));
        var headers = ReadDelimitedRecord(rows[0].Item2, delimiter);
        var headerState = default(ImportState);
        headerState.Headers = headers.Select(header => header.Trim().ToLowerInvariant()).ToList();
        var symbolIndex = FindField(SymbolHeaders, ref headerState);
        var nameIndex = FindField(NameHeaders, ref headerState);
        var isinIndex = FindField(IsinHeaders, ref headerState);
        var cusipIndex = FindField(CusipHeaders, ref headerState);
        var exchangeIndex = FindField(ExchangeHeaders, ref headerState);

        // A name column alone does not count as a header row. At least one identifying column must
        // match.
        var hasHeader = symbolIndex >= 0 || isinIndex >= 0 || cusipIndex >= 0;
        if (!hasHeader)
        {
            // With no header, the first record is kept as data. Column 0 is read as the symbol and
            // column 1 as the name. The ISIN, CUSIP and exchange indexes keep the values FindField
            // returned.
            symbolIndex = 0;
            nameIndex = 1;
        }

        var instruments = new List<ImportRow>();
        foreach (var (line, record) in rows.Skip(hasHeader ? 1 : 0))
        {
            if (string.IsNullOrWhiteSpace(record))
            {
                continue;
            }

            var rowState = default(RowState);
            rowState.Values = ReadDelimitedRecord(record, delimiter);
            var isin = GetField(isinIndex, ref rowState).ToUpperInvariant();
            var cusip = GetField(cusipIndex, ref rowState).ToUpperInvariant();
            // A 12-character US or CA ISIN is two country letters, a nine-character national code
            // and one check character. Its characters 2 to 10 are taken as the CUSIP. For example,
            // "US" + "ABC123456" + "7" gives "ABC123456". This only happens when the CUSIP column
            // is empty.
            if (cusip.Length == 0 && isin.Length == 12
                && (isin.StartsWith("US", StringComparison.Ordinal) || isin.StartsWith("CA", StringComparison.Ordinal)))
            {
                cusip = isin.Substring(2, 9);
            }

            // Any CUSIP that is not exactly nine ASCII letters or digits is cleared, whether it
            // came from its own column or from the ISIN.
            if (cusip.Length != 9 || !cusip.All(char.IsAsciiLetterOrDigit))
            {
                cusip = string.Empty;
            }

            instruments.Add(new ImportRow(
                line,
                GetField(symbolIndex, ref rowState),
                GetField(nameIndex, ref rowState),
                isin,
                cusip,
                GetField(exchangeIndex, ref rowState)));
        }

        return new ParseResult(instruments);
    }

    /// <summary>
    /// Every double quote flips the quoted state. A doubled quote flips it twice and leaves it
    /// unchanged, so line breaks inside quoted fields stay in the record. Each record is paired
    /// with the line it starts on. For "a\r\n\"b\nc\"\r\nd" the records are (1, a), (2, "b\nc") and
    /// (4, d).
    /// </summary>
    private static List<(int, string)> ParseCsvRows(string csvContents)
    {
        var records = new List<(int, string)>();
        var record = new StringBuilder();
        var inQuotes = false;
        var line = 1;
        var recordLine = 1;
        for (var i = 0; i < csvContents.Length; i++)
        {
            var character = csvContents[i];
            if (character == '"')
            {
                inQuotes = !inQuotes;
            }

            if (!inQuotes && character is '\r' or '\n')
            {
                // A CRLF pair ends one record and counts as one line. A lone CR or LF also ends a
                // record.
                if (character == '\r' && i + 1 < csvContents.Length && csvContents[i + 1] == '\n')
                {
                    i++;
                }

                records.Add((recordLine, record.ToString()));
                record.Clear();
                line++;
                recordLine = line;
                continue;
            }

            // A newline inside quotes is kept in the record but still advances the line count, so
            // later records report their true starting line.
            if (character == '\n')
            {
                line++;
            }

            record.Append(character);
        }

        // A final record with no trailing line break is kept only when it is non-empty.
        if (record.Length > 0)
        {
            records.Add((recordLine, record.ToString()));
        }

        // Leading blank records are removed so that rows[0] is the first record with content.
        // Blank records further down are kept and skipped by ParseGroups.
        while (records.Count > 0 && string.IsNullOrWhiteSpace(records[0].Item2))
        {
            records.RemoveAt(0);
        }

        return records;
    }

    /// <summary>
    /// Splits one record on the delimiter outside quotes. Inside quotes, a doubled quote gives one
    /// literal quote, and quote characters are dropped. For example, "a,""b""",c with ',' gives
    /// [a,"b"] and [c]. Values are not trimmed.
    /// </summary>
    private static List<string> ReadDelimitedRecord(string record, char delimiter)
    {
        var fields = new List<string>();
        var value = new StringBuilder();
        var quoted = false;
        var index = 0;
        while (index < record.Length)
        {
            var character = record[index];
            if (character == '"')
            {
                if (quoted && index + 1 < record.Length && record[index + 1] == '"')
                {
                    value.Append('"');
                    index++;
                }
                else
                {
                    quoted = !quoted;
                }
            }
            else if (!quoted && character == delimiter)
            {
                fields.Add(value.ToString());
                value.Clear();
            }
            else
            {
                value.Append(character);
            }

            index++;
        }

        // The last field is always added, so an empty record gives one empty field and a trailing
        // delimiter gives a trailing empty field.
        fields.Add(value.ToString());
        return fields;
    }

    /// <summary>
    /// LineNumber is the source line on which the record started.
    /// </summary>
    internal sealed record ImportRow(
        int LineNumber,
        string Symbol,
        string Name,
        string Isin,
        string Cusip,
        string Exchange);
}
