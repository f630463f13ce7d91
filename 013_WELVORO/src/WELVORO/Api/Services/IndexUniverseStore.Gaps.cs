using System.Globalization;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Engine;

namespace WELVORO.Api.Services;

/// <summary>
/// The index-universe store's reading and listing of the installed snapshots
/// (<c>&lt;indexId&gt;.&lt;version&gt;.index-universe.json</c>), their descriptors, and the pieces
/// <see cref="Resolve"/> works with (the session calendar, the index members' template and checks).
/// </summary>
public sealed partial class IndexUniverseStore
{
    private const string FileSuffix = ".index-universe.json";

    /// <summary>The source an index universe's member instruments carry.</summary>
    internal const string IndexInstrumentSource = "index-universe";

    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Resolves a request that carries its dataset and calendar inline; nothing is read from disk.</summary>
    public static BacktestRequest ResolveRequest(BacktestRequest request) => new IndexUniverseStore(string.Empty).Resolve(request);

    public IReadOnlyList<IndexUniverseDescriptor> List(string? indexId = null)
    {
        if (!Directory.Exists(directory))
            return [];
        return Directory.EnumerateFiles(directory, "*" + FileSuffix)
            .Select(Read)
            .Where(dataset => indexId is null || string.Equals(dataset.IndexId, indexId, StringComparison.OrdinalIgnoreCase))
            .Select(Describe)
            .OrderBy(descriptor => descriptor.IndexId, StringComparer.Ordinal)
            .ThenBy(descriptor => descriptor.Version, StringComparer.Ordinal)
            .ToList();
    }

    public static IndexUniverseDescriptor Describe(IndexUniverseDataset dataset) => new(
        dataset.IndexId, dataset.Version, dataset.Source, dataset.SourceUrl, dataset.RetrievedAtUtc,
        dataset.CoverageStart, dataset.CoverageEnd, dataset.Snapshots.Count);

    private static IndexUniverseDataset Read(string path) =>
        JsonSerializer.Deserialize<IndexUniverseDataset>(File.ReadAllText(path), SerializerOptions)
        ?? throw new ArgumentException("Index universe dataset file is empty: " + Path.GetFileName(path) + ".");

    /// <summary>The US equity sessions from the automated calendar, open to close in UTC.</summary>
    private static EquitySessionCalendarDataset LoadSessionCalendar(DateOnly start, DateOnly end)
    {
        var calendar = new UsEquityTradingCalendarGenerator().Generate("alpaca", start, end);
        return new EquitySessionCalendarDataset
        {
            Source = "automated",
            CoverageStart = start,
            CoverageEnd = end,
            Sessions = calendar.Sessions.Select(session =>
            {
                var open = session.SessionOpenUtc.UtcDateTime;
                var length = TimeSpan.ParseExact(session.CloseTime, "hh\\:mm", CultureInfo.InvariantCulture)
                    - TimeSpan.ParseExact(session.OpenTime, "hh\\:mm", CultureInfo.InvariantCulture);
                return new EquityTradingSession { Date = session.Date, OpenUtc = open, CloseUtc = open + length };
            }).ToList(),
        };
    }

    /// <summary>The index placeholder whose settings every member instrument copies.</summary>
    private static BacktestInstrumentRequest ResolveTemplate(BacktestRequest request) =>
        request.Instruments.Single(PredicateCache.FilterPredicates.IsIndexInstrument);

    /// <summary>A resolved request must still name its primary instrument among its instruments.</summary>
    private static void Validate(BacktestRequest request)
    {
        if (request.PrimaryInstrumentId is { } primary && request.Instruments.All(instrument => instrument.Id != primary))
            throw new ArgumentException("The primary instrument is not among the index instruments.");
    }

    private static class PredicateCache
    {
        internal static class FilterPredicates
        {
            internal static bool IsIndexInstrument(BacktestInstrumentRequest instrument) =>
                instrument.Source == IndexInstrumentSource;

            internal static string SymbolOf(BacktestInstrumentRequest instrument) => instrument.Symbol ?? string.Empty;

            /// <summary>Instruments kept beside the members: those only used to convert currencies.</summary>
            internal static bool IsRetainedInstrument(BacktestInstrumentRequest instrument) =>
                instrument.IsCurrencyConversionOnly && !IsIndexInstrument(instrument);
        }
    }

    private sealed class ResolveContext
    {
        public BacktestIndexUniverseRequest Universe = null!;
        public BacktestInstrumentRequest Primary = null!;
        public BacktestInstrumentRequest Template = null!;
        public string Symbol = string.Empty;

        /// <summary>An equity or ETF instrument that is not an index member or placeholder.</summary>
        public bool IsPrimaryCandidate(BacktestInstrumentRequest instrument) =>
            !PredicateCache.FilterPredicates.IsIndexInstrument(instrument)
            && !instrument.IsCurrencyConversionOnly
            && (string.Equals(instrument.AssetClass, "equity", StringComparison.OrdinalIgnoreCase)
                || string.Equals(instrument.AssetClass, "etf", StringComparison.OrdinalIgnoreCase));

        /// <summary>A member copied from the template; the chosen symbol keeps the primary's id.</summary>
        public BacktestInstrumentRequest CreateInstrument(string symbol) => Template with
        {
            Symbol = symbol,
            Id = symbol == Symbol ? Primary.Id : Universe.IndexId + ":" + symbol,
            Source = IndexInstrumentSource,
        };
    }
}

/// <summary>One installed index-membership snapshot: its identity, source and coverage.</summary>
public sealed record IndexUniverseDescriptor(
    string IndexId, string Version, string Source, string SourceUrl, DateTime RetrievedAtUtc,
    DateOnly CoverageStart, DateOnly CoverageEnd, int SnapshotCount);
