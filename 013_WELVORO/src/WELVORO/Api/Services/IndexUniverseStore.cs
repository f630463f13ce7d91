/*
 * Stores index-universe datasets as JSON files in one directory, keyed by index id and version. It
 * also rewrites backtest requests that name an index universe into a portfolio of one instrument
 * per index symbol. Import checks a dataset and writes it once, and Get reads it back. Resolve
 * loads the dataset through Get unless one is inlined, checks the primary instrument and the
 * session calendar coverage, then expands the instruments. ApplySkippedInstruments later merges
 * symbol-to-underlying pairs into an already resolved universe. The gate lock guards only Import's
 * check-then-write sequence.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using WELVORO.Api.Models;
using WELVORO.Engine;

namespace WELVORO.Api.Services;

public sealed partial class IndexUniverseStore(string directory)
{
    private readonly string directory = directory;
    private readonly object gate = new();

    public IndexUniverseDataset Import(IndexUniverseDataset dataset)
    {
        // The universe is built and discarded before anything is serialized, so any dataset its
        // constructor rejects never reaches disk.
        _ = new IndexUniverse(dataset);
        var serialized = JsonSerializer.Serialize(dataset, SerializerOptions);
        lock (gate)
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, dataset.IndexId + "." + dataset.Version +
                ".index-universe.json");
            if (File.Exists(path))
            {
                // Importing the same id and version again succeeds only when the serialized text
                // is identical. Different content throws instead of overwriting the file.
                if (File.ReadAllText(path) != serialized)
                    throw new ArgumentException("The same index version already has different content.");
                return Read(path);
            }
            // The text goes to a uniquely named temporary file, which is then moved into place
            // without overwrite. The final path therefore never holds a partially written file.
            var temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N") + ".part";
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream))
                writer.Write(serialized);
            File.Move(temporaryPath, path, false);
            return dataset;
        }
    }

    public IndexUniverseDataset Get(string indexId, string? version)
    {
        // Only these two spellings of the id are accepted. The version must be alphanumeric runs
        // joined by single '.', '_' or '-': "2.1_a" passes, while "1..2" or "a/b" fails, so the
        // file name stays inside the directory.
        if (indexId != "combinedindex" && indexId != "CombinedIndex" ||
            version is null || !Regex.IsMatch(version, @"\A[A-Za-z0-9]+(?:[._-][A-Za-z0-9]+)*\z"))
            throw new ArgumentException("Index universe dataset version is invalid.");
        var path = Path.Combine(directory, indexId + "." + version + ".index-universe.json");
        return !File.Exists(path) ? throw new ArgumentException(
            "Index universe dataset version is not installed: " +
            indexId + " " + version + ".") : Read(path);
    }

    public BacktestRequest Resolve(BacktestRequest request)
    {
        var context = new ResolveContext();
        // Requests without an index universe are returned unchanged.
        if (request.IndexUniverse is null)
            return request;
        context.Universe = request.IndexUniverse;
        // An inline dataset takes priority over an installed one. The dataset's own id and version
        // must still match the request.
        var dataset = context.Universe.Dataset ?? Get(context.Universe.IndexId,
            context.Universe.DatasetVersion);
        var index = new IndexUniverse(dataset);
        if (dataset.IndexId != context.Universe.IndexId ||
            dataset.Version != context.Universe.DatasetVersion)
            throw new ArgumentException("Index universe dataset identity does not match the request.");
        var unionSymbols = index.Union(
            DateOnly.FromDateTime(request.StartDate), DateOnly.FromDateTime(request.EndDate));

        var instruments = request.Instruments.Where(context.IsPrimaryCandidate).ToList();
        if (instruments.Count != 1)
            throw new ArgumentException(
                "Index backtests require exactly one equity or ETF UUI instrument resolved by the Master.");
        context.Primary = instruments[0];
        var dataFeedId = context.Primary.DataFeedId.ToLowerInvariant();
        // The feed name is compared in lowercase. Currency-conversion-only primaries are always
        // rejected. A ctrader primary must also have a Currency simulation instrument.
        var unsupported = context.Primary.IsCurrencyConversionOnly;
        if (!unsupported)
            unsupported = !(dataFeedId == "massive" || dataFeedId == "alpaca" || dataFeedId == "ctrader");
        if (unsupported || dataFeedId == "ctrader" &&
            context.Primary.SimulationInstrument?.InstrumentClass != InstrumentClass.Currency)
            throw new ArgumentException("The primary instrument's data feed is not supported for index backtests.");
        if (context.Primary.MarginScheduleId.Length != 0 || context.Primary.CorporateActionPolicy != null)
            throw new ArgumentException(
                "Index backtests do not support margin schedules or corporate action policies on the primary instrument.");

        // A negative warmup counts as zero. With a start on the 10th and WarmupDays 5, coverage
        // starts on the 4th; the calendar must also cover the day after EndDate.
        var warmupStart = DateOnly.FromDateTime(request.StartDate)
            .AddDays(-Math.Max(0, request.WarmupDays) - 1);
        var calendarEnd = DateOnly.FromDateTime(request.EndDate).AddDays(1);
        var sessionCalendar = context.Universe.SessionCalendar ?? LoadSessionCalendar(
            warmupStart, calendarEnd);
        new EquitySessionCalendar(sessionCalendar).RequireCoverage(warmupStart, calendarEnd);
        context.Universe = context.Universe with { Dataset = dataset, SessionCalendar = sessionCalendar };
        var members = request.Instruments
            .Where(PredicateCache.FilterPredicates.IsIndexInstrument)
            .ToList();
        // An inline dataset with several index instruments is treated as already expanded. Their
        // symbols, ordinally sorted, must equal the union exactly, and the instruments are kept as
        // given.
        if (request.IndexUniverse.Dataset != null && members.Count > 1)
        {
            if (!members.Select(PredicateCache.FilterPredicates.SymbolOf)
                    .Order(StringComparer.Ordinal).SequenceEqual(unionSymbols))
                throw new ArgumentException("The index instruments do not match the index universe.");
            Validate(request);
            return request with { IndexUniverse = context.Universe };
        }
        var skipped = context.Universe.SkippedInstruments;
        // Skipped instruments are added only after resolution, through ApplySkippedInstruments.
        if (skipped != null && skipped.Count > 0)
            throw new ArgumentException("SkippedInstruments must not be set before the index universe is resolved.");
        if (members.Count != 1)
            throw new ArgumentException("Index backtests require exactly one index instrument.");

        // The primary's symbol is used when the union contains it; otherwise the first union
        // symbol is used.
        context.Symbol = unionSymbols.Contains(context.Primary.Symbol, StringComparer.Ordinal) ?
            context.Primary.Symbol : unionSymbols[0];
        context.Template = ResolveTemplate(request);
        // Retained instruments from the request follow the generated per-symbol instruments.
        var portfolio = unionSymbols.Select(context.CreateInstrument).ToList();
        portfolio.AddRange(request.Instruments.Where(PredicateCache.FilterPredicates.IsRetainedInstrument));
        return request with { Instruments = portfolio, PrimaryInstrumentId = context.Primary.Id,
            IndexUniverse = context.Universe };
    }

    internal static BacktestRequest ApplySkippedInstruments(BacktestRequest request, IReadOnlyDictionary<string, string> underlyings)
    {
        // An empty map returns the request unchanged, even when it has no index universe.
        if (underlyings.Count == 0)
            return request;
        var universe = request.IndexUniverse ?? throw new InvalidOperationException(
            "underlyingsBySymbol requires IndexUniverse.");
        // The existing map is copied rather than modified, and later entries replace earlier ones
        // for the same symbol.
        var skipped = universe.SkippedInstruments ==
            null ? new Dictionary<string, string>(StringComparer.Ordinal) :
            new Dictionary<string, string>(universe.SkippedInstruments, StringComparer.Ordinal);
        foreach (var (symbol, underlying) in underlyings)
            skipped[symbol] = underlying;
        return request with { IndexUniverse = universe with { SkippedInstruments = skipped } };
    }
}
