/*
 * Reads a cTrader report JSON file into a BacktestReport. LoadReportAsync parses the document once
 * and reads the top-level run settings. It reads symbols through ReadSymbol, trades through
 * ReadTrades and the commission block through ReadCommissions. LoadReportNetProfitsAsync parses
 * the same file again only to collect each trade's optional net profit. Every value passes through
 * the ReadRequired helpers, which throw InvalidDataException naming the property and a label built
 * from the file path and array index, so one bad field stops the whole load rather than giving a
 * partial report.
 */
using System.Globalization;
using System.Text.Json;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Api.Services;

/// <summary>
/// The reader of a cTrader report file (JSON): the run's settings, its symbols (the traded one
/// first, then any profit-conversion symbol, each with its commission and swap settings and,
/// when fitted, its Fox-Robot parameters under foxRobotFitted) and its closed trades.
/// </summary>
public sealed partial class CTraderComparisonService
{
    private static async Task<BacktestReport> LoadReportAsync(string path, CancellationToken cancellationToken)
    {
        // The stream and document are disposed when the method returns, so every value read from
        // an element is turned into strings, decimals and records before that.
        await using var stream = File.OpenRead(path);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;
        // Each symbol is labelled like "report.json symbols[1]" in error messages; the first
        // symbol in the array becomes the reported symbol below, so the array's order matters.
        var symbols = ReadRequiredProperty(root, "symbols", path).EnumerateArray()
            .Select((element, index) => ReadSymbol(element, path + " symbols[" + index.ToString(CultureInfo.InvariantCulture) + "]"))
            .ToList();
        // Only the trade records are kept here; the per-trade net profits are read separately by
        // LoadReportNetProfitsAsync.
        var trades = ReadTrades(root, path).Select(static trade => trade.Trade).ToList();
        // String values are stored as their text and every other kind as raw JSON, so a number 5
        // becomes "5" and true becomes "true"; a parameter name repeated in the object makes
        // ToDictionary throw ArgumentException.
        var parameters = ReadRequiredProperty(root, "parameters", path).EnumerateObject()
            .ToDictionary(static p => p.Name, static p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText(), StringComparer.Ordinal);
        var commissions = ReadCommissions(ReadRequiredProperty(root, "commissions", path), path);
        var netProfit = ReadRequiredDecimal(root, "netProfit", path);
        var startingCash = ReadRequiredDecimal(root, "startingCash", path);
        var botName = ReadRequiredString(root, "cBotName", path);
        // Spread is optional: an absent or JSON null property gives null, while a present one must
        // be a number or numeric text.
        decimal? spread = root.TryGetProperty("spread", out var spreadElement) && spreadElement.ValueKind != JsonValueKind.Null
            ? ParseDecimal(spreadElement, path + " spread")
            : null;
        // The ending balance is starting cash plus net profit, e.g. 10000 and 250 give 10250. The
        // win rate divides trades with positive gross profit by all trades, so 2 winners of 3 give
        // about 0.6667, and no trades give 0 instead of dividing by zero. TotalReturnPct below is
        // net profit over starting cash in percent, e.g. 250 over 10000 is 2.5, and 0 when
        // starting cash is 0.
        return new BacktestReport(
            ReadRequiredString(root, "symbol", path),
            ReadRequiredString(root, "period", path),
            botName,
            startingCash,
            startingCash + netProfit,
            netProfit,
            ReadRequiredDecimal(root, "maxDrawdownPct", path),
            trades.Count,
            trades.Count == 0 ? 0m : (decimal)trades.Count(static trade => trade.GrossProfit > 0m) / trades.Count,
            trades,
            string.Empty,
            string.Empty,
            ReadRequiredString(root, "accountCurrency", path),
            commissions.Value,
            ReadRequiredDecimal(root, "totalSwaps", path),
            null,
            null,
            string.Empty,
            null,
            path,
            spread,
            string.Empty,
            parameters,
            botName,
            commissions,
            symbols.FirstOrDefault()!,
            symbols,
            string.Empty,
            string.Empty)
        {
            Period = ReadRequiredString(root, "period", path),
            DataType = ReadRequiredString(root, "dataType", path),
            StartingCash = startingCash,
            ReportStartDateUtc = ReadUtc(root, "reportStartDateUtc", path),
            ReportEndDateInclusiveUtc = ReadUtc(root, "reportEndDateInclusiveUtc", path),
            AccountCurrency = ReadRequiredString(root, "accountCurrency", path),
            AccountCurrencyDigits = ReadRequiredInt32(root, "accountCurrencyDigits", path),
            AccountingMode = ReadRequiredString(root, "accountingMode", path),
            Leverage = ReadRequiredDecimal(root, "leverage", path),
            CTraderBotName = botName,
            Commissions = commissions,
            SpreadType = root.TryGetProperty("spreadType", out var spreadType) ? spreadType.GetString() : null,
            ReportedSymbol = symbols.FirstOrDefault(),
            UsedSymbols = symbols,
            TotalSwaps = ReadRequiredDecimal(root, "totalSwaps", path),
            TotalReturnPct = startingCash == 0m ? 0m : netProfit / startingCash * 100m,
            TotalTrades = trades.Count,
            MaxDrawdownPct = ReadRequiredDecimal(root, "maxDrawdownPct", path)
        };
    }

    /// <summary>Each closed trade's net profit, queued per trade in the report's order.</summary>
    private static async Task<Dictionary<TradeRecord, Queue<decimal?>>> LoadReportNetProfitsAsync(string path, CancellationToken cancellationToken)
    {
        // The file is parsed again on its own, so ReadTrades' checks apply here too and a
        // malformed trade throws. Net profits go through EnqueueNetProfit keyed by the trade
        // record, in the order the trades appear in the file.
        await using var stream = File.OpenRead(path);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        var netProfits = new Dictionary<TradeRecord, Queue<decimal?>>();
        foreach (var (trade, netProfit) in ReadTrades(document.RootElement, path))
            EnqueueNetProfit(netProfits, trade, netProfit);
        return netProfits;
    }

    /// <summary>
    /// Trades are read in file order and labelled like "report.json trades[0]"; the post-increment
    /// makes the first label index 0. Direction, both times, both prices, quantity and gross profit
    /// are required, and any missing or malformed one throws and aborts the read. The net profit is
    /// optional and stays null when absent or JSON null.
    /// </summary>
    private static List<(TradeRecord Trade, decimal? NetProfit)> ReadTrades(JsonElement root, string path)
    {
        var trades = new List<(TradeRecord, decimal?)>();
        var index = 0;
        foreach (var element in ReadRequiredProperty(root, "trades", path).EnumerateArray())
        {
            var label = path + " trades[" + index++.ToString(CultureInfo.InvariantCulture) + "]";
            var trade = new TradeRecord(
                NormalizeDirection(ReadRequiredString(element, "direction", label), label),
                ReadUtc(element, "entryTimeUtc", label),
                ReadUtc(element, "exitTimeUtc", label),
                ReadRequiredDecimal(element, "entryPrice", label),
                ReadRequiredDecimal(element, "exitPrice", label),
                ReadRequiredDecimal(element, "quantity", label),
                ReadRequiredDecimal(element, "grossProfit", label));
            ValidateTradeTimes(trade.EntryTimeUtc, trade.ExitTimeUtc, trade.EntryPrice, trade.ExitPrice, trade.Quantity, label);
            decimal? netProfit = element.TryGetProperty("netProfit", out var net) && net.ValueKind != JsonValueKind.Null ? ParseDecimal(net, label + ".netProfit") : null;
            trades.Add((trade, netProfit));
        }

        return trades;
    }

    /// <summary>
    /// With foxRobotFitted, ParseRow's key is the starting point; otherwise a blank key of empty
    /// text, zeros and false is used. Either way the with-expression overwrites the symbol, period,
    /// asset, digit, lot, commission and swap fields from the symbol's own properties.
    /// swapCalculationType must match an enum name exactly because ignoreCase is false, and an
    /// unknown name throws ArgumentException, not InvalidDataException.
    /// </summary>
    private static ComparisonKey ReadSymbol(JsonElement element, string path)
    {
        var key = element.TryGetProperty("foxRobotFitted", out var fitted)
            ? ParseRow(fitted, path)
            : new ComparisonKey(string.Empty, string.Empty, string.Empty, string.Empty, 0m, 0m, 0m, null, false, 0, 0, 0, 0, 0m, 0m, 0, false);
        return key with
        {
            Symbol = ReadRequiredString(element, "symbol", path),
            Period = ReadRequiredString(element, "period", path),
            BaseAsset = ReadRequiredString(element, "baseAsset", path),
            QuoteAsset = ReadRequiredString(element, "quoteAsset", path),
            Digits = ReadRequiredInt32(element, "digits", path),
            PipPosition = ReadRequiredInt32(element, "pipPosition", path),
            LotSize = ReadRequiredDecimal(element, "lotSize", path),
            StepVolume = ReadRequiredDecimal(element, "stepVolume", path),
            Commissions = ReadCommissions(ReadRequiredProperty(element, "commissions", path), path),
            SwapLong = ReadRequiredDecimal(element, "swapLong", path),
            SwapShort = ReadRequiredDecimal(element, "swapShort", path),
            SwapCalculationType = Enum.Parse<SwapCalculationType>(ReadRequiredString(element, "swapCalculationType", path), ignoreCase: false),
            TripleSwapDay = ParseDayOfWeek(ReadRequiredString(element, "tripleSwapDay", path)),
            SwapPeriodHours = ReadRequiredInt32(element, "swapPeriodHours", path),
            SwapTimeMinutesUtc = ReadRequiredInt32(element, "swapTimeMinutesUtc", path),
            GracePeriods = ReadRequiredInt32(element, "gracePeriods", path),
            WeekendSwaps = ReadRequiredBoolean(element, "weekendSwaps", path)
        };
    }

    /// <summary>
    /// Errors are labelled with " commissions" appended to the caller's path, so a report-level and
    /// a symbol-level block can be told apart in messages.
    /// </summary>
    private static CommissionSettings ReadCommissions(JsonElement element, string path) => new(
        ReadRequiredString(element, "type", path + " commissions"),
        ReadRequiredDecimal(element, "value", path + " commissions"),
        ReadRequiredBoolean(element, "applyCommissionAutomatically", path + " commissions"));

    /// <summary>
    /// AssumeUniversal reads text without an offset as UTC and AdjustToUniversal converts text with
    /// an offset to UTC; SpecifyKind then marks the result Utc. Unparseable text throws
    /// FormatException from DateTime.Parse.
    /// </summary>
    private static DateTime ReadUtc(JsonElement element, string name, string path) =>
        DateTime.SpecifyKind(
            DateTime.Parse(ReadRequiredString(element, name, path), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
            DateTimeKind.Utc);

    /// <summary>
    /// The gate for every required read: the element must be an object and the property must exist
    /// and not be JSON null, or InvalidDataException names both. Checking the object kind first
    /// means an array or plain value throws this error instead of failing inside TryGetProperty.
    /// </summary>
    private static JsonElement ReadRequiredProperty(JsonElement element, string name, string path) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? value
            : throw new InvalidDataException("Missing " + name + " in " + path + ".");

    private static string ReadRequiredString(JsonElement element, string name, string path)
    {
        var value = ReadRequiredProperty(element, name, path);
        // The value must be a JSON string with at least one non-whitespace character; a blank
        // string or a number is rejected.
        return value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!
            : throw new InvalidDataException("Expected text for " + name + " in " + path + ".");
    }

    private static int ReadRequiredInt32(JsonElement element, string name, string path)
    {
        var value = ReadRequiredProperty(element, name, path);
        // TryGetInt32 fails for fractions such as 2.5 and for values outside the Int32 range, and
        // unlike ParseDecimal numeric text is not accepted.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : throw new InvalidDataException("Expected a whole number for " + name + " in " + path + ".");
    }

    private static decimal ReadRequiredDecimal(JsonElement element, string name, string path) =>
        ParseDecimal(ReadRequiredProperty(element, name, path), path + "." + name);

    private static bool ReadRequiredBoolean(JsonElement element, string name, string path)
    {
        var value = ReadRequiredProperty(element, name, path);
        return value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : throw new InvalidDataException("Expected true or false for " + name + " in " + path + ".");
    }

    /// <summary>A number, or a number written as invariant text.</summary>
    private static decimal ParseDecimal(JsonElement value, string path)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
            return number;
        // NumberStyles.Number allows surrounding whitespace, a leading or trailing sign, a decimal
        // point and thousands separators, so "1,234.50" parses as 1234.50; exponents such as "1e3"
        // are rejected.
        if (value.ValueKind == JsonValueKind.String
            && decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out number))
            return number;
        throw new InvalidDataException("Expected a number at " + path + ".");
    }

    private static int ParseInt32(string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number
            : throw new InvalidDataException("Expected a whole number: " + value + ".");

    /// <summary>Only the lowercase words true and false.</summary>
    private static bool ParseBoolean(string value) => value switch
    {
        "true" => true,
        "false" => false,
        _ => throw new InvalidDataException("Expected true or false: " + value + ".")
    };
}
