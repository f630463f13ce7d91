/*
 * Holds the comparison service's storage, status and validation helpers. Job state lives in a
 * process-wide dictionary of active jobs and on disk, one folder per id under rootPath.
 * WriteFileArtifacts replaces request.json, summary.json and the Markdown report through temporary
 * files, and ReadPersistedStatuses reads the summaries back. Requests and candidates are checked
 * and mapped to a backtest request with one instrument and one execution account. Report values
 * such as data types, trade directions, decimal places and parameter fingerprints are normalized
 * so both sides compare as the same text. DisposeAsync waits for the background task.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Models;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Api.Services;

/// <summary>
/// The comparison service's job folder store (one folder a comparison under
/// ctrader_comparison_cache, with request.json, summary.json and summary.md), the recovery queue,
/// the cTrader report reader, and its checks and normalizers.
/// </summary>
public sealed partial class CTraderComparisonService
{
    private const string FailedStatus = "failed";
    private const string Completed = "completed";
    private const string ServerRestartMessage = "The API restarted before the comparison finished.";
    private const string ChecksumMismatch = "comparison_result_ambiguous";
    private const string ComparisonTradesUnavailable = "comparison_trades_unavailable";
    /// <summary>
    /// This is the one file ReadPersistedStatuses looks for; a folder without it is not listed.
    /// </summary>
    private const string SummaryFileName = "summary.json";

    /// <summary>
    /// Static, so every service instance in the process sees the same jobs; ids match ignoring
    /// case, so "Abc" and "abc" are one job.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CTraderComparisonJob> s_activeJobs = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions jsonOptions = WelvoroJsonSerializer.Options;
    /// <summary>
    /// Both option fields are the shared serializer options, so request, summary and manifest files
    /// share one JSON format.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = WelvoroJsonSerializer.Options;
    private readonly ExecutionGate _executionQueue = new();

    /// <summary>The extra fields of a cTrader report that the comparison checks.</summary>
    internal sealed partial record BacktestReport
    {
        public string Period { get; init; } = string.Empty;
        public string DataType { get; init; } = string.Empty;
        public decimal StartingCash { get; init; }
        public DateTime ReportStartDateUtc { get; init; }
        public DateTime ReportEndDateInclusiveUtc { get; init; }
        public string AccountCurrency { get; init; } = string.Empty;
        public int? AccountCurrencyDigits { get; init; }
        public string AccountingMode { get; init; } = string.Empty;
        public decimal Leverage { get; init; }
        public string CTraderBotName { get; init; } = string.Empty;
        public CommissionSettings? Commissions { get; init; }
        public string? SpreadType { get; init; }
        public ComparisonKey? ReportedSymbol { get; init; }
        public IReadOnlyList<ComparisonKey>? UsedSymbols { get; init; }
        public string? SwapRatesSha256 { get; init; }
        public decimal TotalSwaps { get; init; }
        public decimal TotalReturnPct { get; init; }
        public int TotalTrades { get; init; }
        public decimal MaxDrawdownPct { get; init; }
    }

    /// <summary>
    /// Blocks the calling thread until DisposeAsync has waited for the background work.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        // The field is cleared before awaiting, so a second dispose finds nothing to wait for.
        var pending = backgroundTask;
        backgroundTask = null;
        if (pending is not null)
        {
            try
            {
                await pending.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed background task is logged, not rethrown, so disposal completes.
                logger.LogWarning(ex, "The cTrader comparison background work ended with an error.");
            }
        }
    }

    /// <summary>The queued work: comparisons a restart interrupted are closed as failed.</summary>
    private void ProcessQueuedComparisons() => ProcessComparisons();

    /// <summary>
    /// Results and ArtifactPaths are copied with ToList, so the response does not share the job's
    /// collections. With no candidates the progress is 0 instead of a division by zero; 3 of 8
    /// completed gives 37.5.
    /// </summary>
    private static CTraderComparisonStatusResponse ToStatus(CTraderComparisonJob job) => new()
    {
        Id = job.Id,
        Status = job.Status,
        StartedAt = job.StartedAt,
        CompletedAt = job.CompletedAt,
        UpdatedAtUtc = job.UpdatedAtUtc,
        TotalCandidates = job.TotalCandidates,
        CompletedCandidates = job.CompletedCandidates,
        ProgressPercent = job.TotalCandidates == 0 ? 0d : 100d * job.CompletedCandidates / job.TotalCandidates,
        Error = job.Error,
        Results = job.Results.ToList(),
        ArtifactPaths = job.ArtifactPaths.ToList()
    };

    private string ComparisonPath(string id)
    {
        // The id becomes a folder name under rootPath, so blank ids, "." and "..", and ids with
        // characters invalid in file names are refused. "../x" fails because '/' is among those
        // characters on every platform.
        if (string.IsNullOrWhiteSpace(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id is "." or "..")
            throw new ArgumentException("Invalid comparison id.", nameof(id));
        return Path.Combine(rootPath, id);
    }

    /// <summary>Every comparison folder's summary.json; a folder without one or with an unreadable one is skipped.</summary>
    private IReadOnlyList<CTraderComparisonStatusResponse> ReadPersistedStatuses()
    {
        // No root folder means nothing was written yet, so the list is empty.
        if (!Directory.Exists(rootPath))
            return [];
        var statuses = new List<CTraderComparisonStatusResponse>();
        // Folders come in the file system's enumeration order; no sorting is applied.
        foreach (var directory in Directory.EnumerateDirectories(rootPath))
        {
            var summaryPath = Path.Combine(directory, SummaryFileName);
            if (!File.Exists(summaryPath))
                continue;
            // Only JSON errors are skipped with a warning. An I/O error propagates, and a summary
            // that deserializes to null is left out.
            try
            {
                var status = WelvoroJsonSerializer.Deserialize<CTraderComparisonStatusResponse>(File.ReadAllText(summaryPath), jsonOptions);
                if (status is not null)
                    statuses.Add(status);
            }
            catch (JsonException ex)
            {
                logger.LogWarning(ex, "Skipping unreadable comparison summary {Path}", summaryPath);
            }
        }

        return statuses;
    }

    private IReadOnlyList<CTraderComparisonStatusResponse> LoadComparisonStatuses() => ReadPersistedStatuses();

    /// <summary>Writes the request, the status and its Markdown report, each through a temporary file.</summary>
    private static void WriteFileArtifacts(CTraderComparisonRequest request, CTraderComparisonStatusResponse status, string taskDir, string summaryPath, string markdownPath)
    {
        // Creating the folder first lets the first write of a new comparison succeed; an existing
        // folder is left as it is.
        Directory.CreateDirectory(taskDir);
        WriteAtomically(Path.Combine(taskDir, "request.json"), WelvoroJsonSerializer.Serialize(request, jsonOptions));
        // The summary is written from a with-copy stamped with the current UTC time, so the
        // caller's status keeps its own UpdatedAtUtc. The Markdown report uses that unstamped
        // status.
        WriteAtomically(summaryPath, WelvoroJsonSerializer.Serialize(status with { UpdatedAtUtc = DateTime.UtcNow }, jsonOptions));
        WriteAtomically(markdownPath, FormatReport(status));
    }

    private static void WriteAtomically(string path, string content)
    {
        // Each write gets its own temporary name beside the target, so two writers never share
        // one. The target is replaced only after the content is fully written, and if writing
        // fails the old file stays.
        var temporary = path + "." + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture) + ".tmp";
        File.WriteAllText(temporary, content);
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>Table cell text: pipes escaped, line breaks flattened, null as empty.</summary>
    private static string Markdown(string? value) =>
        value is null ? string.Empty : value.Replace("|", "\\|", StringComparison.Ordinal).Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);

    /// <summary>A timeframe as count and unit letter ("15m", "6h", "1D", "1W", "1M"), the form FormatTimeframeCode reorders.</summary>
    private static string ShortText(Timeframe timeframe) => timeframe.Unit switch
    {
        Timeframe.TimeframeUnit.Second => timeframe.Value.ToString(CultureInfo.InvariantCulture) + "s",
        Timeframe.TimeframeUnit.Minute => timeframe.Value.ToString(CultureInfo.InvariantCulture) + "m",
        Timeframe.TimeframeUnit.Hour => timeframe.Value.ToString(CultureInfo.InvariantCulture) + "h",
        Timeframe.TimeframeUnit.Day => timeframe.Value.ToString(CultureInfo.InvariantCulture) + "D",
        Timeframe.TimeframeUnit.Week => timeframe.Value.ToString(CultureInfo.InvariantCulture) + "W",
        Timeframe.TimeframeUnit.Month => timeframe.Value.ToString(CultureInfo.InvariantCulture) + "M",
        _ => timeframe.ToString()
    };

    /// <summary>
    /// Null, empty or whitespace becomes null; anything else is trimmed, so "  abc " gives "abc".
    /// </summary>
    private static string? NormalizeRequired(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Exactly 64 lowercase hex characters pass; the uppercase spelling of the same digest is
    /// refused.
    /// </summary>
    private static bool IsValidSha256(string? value) =>
        value is { Length: 64 } && value.All(static ch => ch is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>The lowercase hex SHA-256 of a file's bytes.</summary>
    private static string ComputeFileSha256(string path)
    {
        using var stream = File.OpenRead(path);
        // Convert.ToHexString produces uppercase, so the digest is lowercased into the form
        // IsValidSha256 accepts.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static string FileSha256(string path) => ComputeFileSha256(path);

    /// <summary>A parameter value in one culture-free text form, so equal values hash and compare equal.</summary>
    private static string Fingerprint(object? value) => value switch
    {
        null => "null",
        string text => text,
        bool flag => flag ? "true" : "false",
        JsonElement element => element.ValueKind == JsonValueKind.String ? element.GetString()! : element.GetRawText(),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>
    /// A null dictionary yields no parameters; pairs keep the dictionary's enumeration order.
    /// </summary>
    private static IEnumerable<(string Name, object Value)> BuildCandidateParameters(CTraderComparisonCandidate candidate) =>
        (candidate.Parameters ?? []).Select(static pair => (pair.Key, pair.Value));

    /// <summary>
    /// Names are only trimmed, so names that differ in case stay different.
    /// </summary>
    private static string NormalizeTraderParameterName(string name) => name.Trim();

    /// <summary>
    /// Trimming after fingerprinting turns a JSON string " x " into "x". Decimal scale survives, so
    /// 1.5m and 1.50m give "1.5" and "1.50" and do not match.
    /// </summary>
    private static string NormalizeTraderParameter(object? value) => Fingerprint(value).Trim();

    /// <summary>A candidate lacks the backtest or the cBot it names.</summary>
    private static bool IsIncompleteCandidate(CTraderComparisonCandidate candidate) =>
        string.IsNullOrWhiteSpace(candidate.BacktestId) || string.IsNullOrWhiteSpace(candidate.CTraderBotName);

    /// <summary>cTrader parameters are plain values: a list or object parameter cannot be compared.</summary>
    private static bool IsUnsupportedCandidate(CTraderComparisonCandidate candidate) =>
        (candidate.Parameters ?? []).Values.Any(static value =>
            value is JsonElement { ValueKind: JsonValueKind.Array or JsonValueKind.Object }
            || (value is not null and not string and not bool and not JsonElement and not IFormattable));

    /// <summary>A candidate that names an optimization other than the request's.</summary>
    private static bool ConflictsWithOptimization(CTraderComparisonRequest request, CTraderComparisonCandidate candidate) =>
        !string.IsNullOrWhiteSpace(candidate.OptimizationId)
        && !string.Equals(candidate.OptimizationId, request.OptimizationId, StringComparison.OrdinalIgnoreCase);

    /// <summary>The request over the optimization's date range, pointed at that optimization.</summary>
    private static CTraderComparisonRequest BuildRequestFromOptimization(CTraderComparisonRequest request, OptimizationResultResponse optimization, string optimizationId) =>
        request with
        {
            OptimizationId = optimizationId,
            StartDate = DateTime.SpecifyKind(optimization.Request.StartDate, DateTimeKind.Utc),
            EndDate = DateTime.SpecifyKind(optimization.Request.EndDate, DateTimeKind.Utc)
        };

    /// <summary>The WELVORO backtest request a candidate stands for: one instrument on one account.</summary>
    private static BacktestRequest CreateRequest(CTraderComparisonRequest request, CTraderComparisonCandidate candidate)
    {
        // Object initializer assignments run after the constructor, so the values below replace
        // whatever the positional arguments set for those properties; StartingCash is passed both
        // ways.
        var account = new BacktestExecutionAccountRequest(null!, null!, null!, null!, request.StartingCash, null!, null!, false, null, null!, false, null!, null!)
        {
            Id = CTraderComparisonDefaults.ExecutionAccountId,
            BrokerId = request.CTraderBroker,
            BrokerAccountId = request.CTraderAccount,
            AccountCurrency = request.AccountCurrency,
            StartingCash = request.StartingCash,
            AccountingMode = request.AccountingMode,
            TotalMarginCalculationMode = request.TotalMarginCalculationMode,
            EnforceMargin = request.EnforceMargin,
            StopOutLevelPct = request.StopOutLevelPct,
            MarginLiquidationPolicy = request.MarginLiquidationPolicy,
            EnableSwaps = request.EnableSwaps,
            SwapRatesPath = request.SwapRatesPath
        };
        // The same pattern applies here. ExecutionAccountId links the instrument to the single
        // account above, and Id is the request's InstrumentId, which the backtest request names as
        // primary.
        var instrument = new BacktestInstrumentRequest(
            request.Symbol, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
            false, false, false, request.UnitsPerLot, request.QuantityStep, request.MinimumQuantity, null, null, 0m, 0m, null, null, 0m, null,
            request.PipSize, 0m, request.ContractMultiplier, false, false, null, null, request.MinimumPriceVariation, request.ProfitCurrency,
            null, null, request.Leverage, null, null, null, null)
        {
            Id = request.InstrumentId,
            DataFeedId = request.DataFeedId,
            DataFeedAccountId = request.DataFeedAccountId,
            HistoricalAdjustmentMode = request.HistoricalAdjustmentMode,
            DataResolution = request.DataResolution,
            SourceResolution = request.SourceResolution,
            EnableTickCallbacks = request.EnableTickCallbacks,
            EnableExtendedHours = request.EnableExtendedHours,
            SpreadModel = request.SpreadModel,
            SpreadValue = request.SpreadValue,
            ExecutionAccountId = account.Id,
            ProfitCurrency = request.ProfitCurrency,
            MinimumPriceVariation = request.MinimumPriceVariation,
            MaximumQuantity = request.MaximumQuantity
        };
        // The request gets one instrument, one execution account, the request's dates, and the
        // candidate's parameters or an empty dictionary. The candidate's CTraderBotName becomes
        // the algorithm name.
        return new BacktestRequest(
            [instrument],
            request.StartDate,
            request.EndDate,
            string.Empty,
            Parameters: candidate.Parameters ?? new Dictionary<string, object>(),
            ExecutionAccounts: [account],
            ExecutionAccountId: account.Id)
        {
            Algorithm = candidate.CTraderBotName,
            PrimaryInstrumentId = request.InstrumentId,
            PortfolioReportingCurrency = request.PortfolioReportingCurrency
        };
    }

    /// <summary>A positive setting, or ArgumentOutOfRangeException naming it.</summary>
    private static void RequirePositive(decimal value, string name)
    {
        // Zero is refused as well as negatives.
        if (value <= decimal.Zero)
            throw new ArgumentOutOfRangeException(name, value, "The value must be greater than zero.");
    }

    /// <summary>The spread must be expressible in cTrader points for the data mode.</summary>
    private static void RequireSpreadInPoints(CTraderComparisonRequest request, string dataMode)
    {
        // The data mode is normalized first, so a blank mode throws ArgumentException before the
        // spread check. The spread then fails only when the tick size is zero or negative. A
        // spread of 0.0002 with a tick of 0.00001 gives 20 points.
        if (!ResolveCTraderSpreadPoints(request, NormalizeCTraderDataType(dataMode)).HasValue)
            throw new NotSupportedException("The spread cannot be expressed in cTrader points.");
    }

    /// <summary>The data mode as given, trimmed; a blank one is refused.</summary>
    private static string RequireDataMode(string? dataMode) =>
        string.IsNullOrWhiteSpace(dataMode) ? throw new ArgumentException("A data mode is required.", nameof(dataMode)) : dataMode.Trim();

    /// <summary>
    /// Trimmed and lowercased, so " Ticks " gives "ticks".
    /// </summary>
    private static string NormalizeCTraderDataType(string? dataMode) => RequireDataMode(dataMode).ToLowerInvariant();

    /// <summary>
    /// Applies the same normalization to a value read from a report, but a blank one is a data
    /// error, InvalidDataException, rather than an argument error.
    /// </summary>
    private static string NormalizeReportedDataType(string? dataType) =>
        string.IsNullOrWhiteSpace(dataType) ? throw new InvalidDataException("cTrader export artifact is missing its data type.") : dataType.Trim().ToLowerInvariant();

    /// <summary>The spread in price points (ticks); null when the tick size is not positive.</summary>
    private static decimal? ResolveCTraderSpreadPoints(CTraderComparisonRequest request, string cTraderDataType) =>
        request.MinimumPriceVariation > decimal.Zero ? request.SpreadValue / request.MinimumPriceVariation : null;

    private static int CountDecimalPlaces(decimal value)
    {
        // Dividing by 1.000... drops the trailing zeros, so 0.00010 counts 4 places.
        var normalized = value / 1.0000000000000000000000000000m;
        // Bits 16 to 23 of the fourth GetBits element hold the scale, which after normalizing is
        // the number of significant decimal places, so 1.250m counts 2.
        return (decimal.GetBits(normalized)[3] >> 16) & 0xFF;
    }

    /// <summary>"buy" or "sell" from a trade's direction; anything else is refused with its label.</summary>
    private static string ToBuyOrSell(string direction, string label) => direction?.Trim().ToLowerInvariant() switch
    {
        "buy" or "long" => "buy",
        "sell" or "short" => "sell",
        _ => throw new InvalidDataException(label + " has an unsupported direction '" + direction + "'.")
    };

    /// <summary>
    /// A null direction also throws; " Long " gives "buy", and "hold" throws with the label in the
    /// message.
    /// </summary>
    private static string NormalizeDirection(string direction, string label) => ToBuyOrSell(direction, label);

    /// <summary>The closed trades, which must number as many as the result reports.</summary>
    private static IReadOnlyList<TradeRecord> RequireTradeCount(List<TradeRecord> records, int expectedCount)
    {
        // Any mismatch refuses the result: 9 closed trades against a reported 10 throws
        // InvalidDataException.
        if (records.Count != expectedCount)
            throw new InvalidDataException("The result holds " + records.Count.ToString(CultureInfo.InvariantCulture) + " closed trades but reports " + expectedCount.ToString(CultureInfo.InvariantCulture) + ".");
        return records;
    }

    /// <summary>
    /// Midpoints round away from zero: 2.345 at precision 2 gives 2.35 and -2.345 gives -2.35,
    /// where Math.Round's default to-even rounding gives 2.34.
    /// </summary>
    private static decimal RoundAwayFromZero(decimal value, int precision) => Math.Round(value, precision, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Whether any trade was held over a swap rollover at a non-zero rate for its side, so that
    /// swap settings would have charged it.
    /// </summary>
    private static bool HeldOverSwap(IReadOnlyList<TradeRecord> trades, SwapSymbolSettings settings)
    {
        foreach (var trade in trades)
        {
            // Direction is compared with the normalized "buy", so any other value takes the short
            // rate. A side with a zero rate can never be charged and is skipped.
            var rate = trade.Direction == "buy" ? settings.LongRate : settings.ShortRate;
            if (rate == decimal.Zero)
                continue;
            // The first rollover is the entry day's swap time, or the next day's if the trade
            // opened at or after it. With a 21:00 swap time, an entry at 10:00 rolls at 21:00 that
            // day, and one at 22:00 rolls at 21:00 the next day.
            var rollover = trade.EntryTimeUtc.Date + settings.SwapTimeUtc;
            if (rollover <= trade.EntryTimeUtc)
                rollover = rollover.AddDays(1);
            // Closing exactly at the rollover counts as held over it. Only the first rollover is
            // checked, since any later one implies it.
            if (trade.ExitTimeUtc >= rollover)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Keeps a queue per trade record, created on first use. Records the dictionary treats as equal
    /// share one queue, and their net profits come out in the order added, nulls included.
    /// </summary>
    private static void EnqueueNetProfit(Dictionary<TradeRecord, Queue<decimal?>> netProfits, TradeRecord record, decimal? netProfit)
    {
        if (!netProfits.TryGetValue(record, out var queue))
            netProfits[record] = queue = new Queue<decimal?>();
        queue.Enqueue(netProfit);
    }
}
