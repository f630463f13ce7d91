/*
 * Validates an index-membership dataset once, at construction, and turns it into two parallel
 * arrays: the snapshot effective dates and a frozen symbol set for each snapshot. Lookups by date
 * binary-search those dates to find the snapshot in force, so each snapshot applies from its
 * effective date until the next one begins. Every query first goes through RequireCoverage, which
 * rejects dates outside the dataset's declared coverage range. IsMember converts a UTC instant to
 * a New York calendar date before the lookup. Union collects every symbol that was a member at any
 * point in a date range.
 */
using System.Collections.Frozen;
using System.Text.RegularExpressions;
using WELVORO.Data.Loading;

namespace WELVORO.Engine;

/// <summary>
/// Validated point-in-time membership view over an <see cref="IndexUniverseDataset"/>.
/// Item semantics: <c>EffectiveDate</c> is the FIRST date the list applies
/// (e.g. the Jun-18-2024 snapshot first applies on 2024-06-18 and is used from then
/// until the next snapshot effective date).
/// </summary>
public sealed class IndexUniverse
{
    private static readonly TimeZoneInfo EasternTimeZone =
        TimeZoneInfo.FindSystemTimeZoneById("America/New_York");

    /// <summary>
    /// Index i of _effectiveDates and _members describes the same snapshot. The constructor keeps
    /// the dates strictly ascending, with the first one equal to the coverage start, and
    /// MembersOn's binary search depends on both rules.
    /// </summary>
    private readonly DateOnly[] _effectiveDates;   // ascending, parallel with _members
    private readonly FrozenSet<string>[] _members;
    private readonly string _indexId, _version;
    private readonly DateOnly _coverageStart, _coverageEnd;

    public string IndexId => _indexId;
    public string Version => _version;
    public DateOnly CoverageStart => _coverageStart;
    public DateOnly CoverageEnd => _coverageEnd;

    public IndexUniverse(IndexUniverseDataset dataset)
    {
        ArgumentNullException.ThrowIfNull(dataset, nameof(dataset));
        var indexId = dataset.IndexId;
        if (indexId is not ("SP500" or "NDX100"))
        {
            throw new ArgumentException("Unsupported index universe id.");
        }

        if (dataset.Version is null)
        {
            throw new ArgumentException("Index universe version is required.");
        }

        if (!Regex.IsMatch(
                dataset.Version,
                @"^[A-Za-z0-9][A-Za-z0-9._-]*$"))
        {
            throw new ArgumentException("Index universe version is malformed.");
        }

        if (!Uri.TryCreate(dataset.SourceUrl, UriKind.Absolute, out var sourceUri)
            || sourceUri.Scheme != "https")
        {
            throw new ArgumentException("Index universe source URL must be an absolute https URL.");
        }

        if (string.IsNullOrWhiteSpace(dataset.Source))
        {
            throw new ArgumentException("Index universe source is required.");
        }

        // A default DateTime is treated as a missing retrieval time.
        if (dataset.RetrievedAtUtc == default)
        {
            throw new ArgumentException("Index universe retrieval time is required.");
        }

        if (dataset.RetrievedAtUtc.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException("Index universe retrieval time must be UTC.");
        }

        if (dataset.Snapshots is null || dataset.Snapshots.Count == 0)
        {
            throw new ArgumentException("Index universe has no snapshots.");
        }

        if (dataset.CoverageStart == default)
        {
            throw new ArgumentException("Index universe coverage start is required.");
        }

        if (dataset.CoverageEnd < dataset.CoverageStart)
        {
            throw new ArgumentException("Index universe coverage end precedes its start.");
        }

        // The first snapshot must start on the coverage start, so every in-coverage date has a
        // snapshot at or before it. Because of this, MembersOn never falls before index zero.
        if (dataset.Snapshots[0] is null || dataset.Snapshots[0].EffectiveDate != dataset.CoverageStart)
        {
            throw new ArgumentException("First index universe snapshot must take effect on the coverage start.");
        }

        _indexId = indexId;
        _version = dataset.Version;
        _coverageStart = dataset.CoverageStart;
        _coverageEnd = dataset.CoverageEnd;

        _effectiveDates = new DateOnly[dataset.Snapshots.Count];
        _members = new FrozenSet<string>[dataset.Snapshots.Count];
        for (var index = 0; index < dataset.Snapshots.Count; index++)
        {
            var snapshot = dataset.Snapshots[index];
            if (snapshot == null)
            {
                throw new ArgumentException("Index universe snapshot is null.");
            }

            if (snapshot.EffectiveDate > _coverageEnd)
            {
                throw new ArgumentException("Index universe snapshot takes effect after the coverage end.");
            }

            // Strict ordering also rejects two snapshots with the same date, so each date maps to
            // exactly one snapshot.
            if (index > 0 && snapshot.EffectiveDate <= _effectiveDates[index - 1])
            {
                throw new ArgumentException("Index universe snapshots must have strictly ascending effective dates.");
            }

            if (snapshot.Symbols == null)
            {
                throw new ArgumentException("Index universe snapshot has no symbol list.");
            }

            if (snapshot.Symbols.Count == 0)
            {
                throw new ArgumentException("Index universe snapshot has no symbols.");
            }

            if (snapshot.Symbols.Any(
                    symbol => symbol is null
                    || !Regex.IsMatch(
                        symbol,
                        @"^[A-Z][A-Z0-9.-]*$")))
            {
                throw new ArgumentException("Index universe snapshot contains an invalid symbol.");
            }

            _effectiveDates[index] = snapshot.EffectiveDate;
            // Symbols are compared ordinally, so "aapl" and "AAPL" would count as different
            // symbols. The regex above already rejects lowercase, though.
            _members[index] = snapshot.Symbols.ToFrozenSet(StringComparer.Ordinal);
            // A frozen set that is smaller than the input list means there were duplicates. For
            // example, ["AAPL","AAPL"] produces a set of one, and the snapshot is rejected.
            if (_members[index].Count != snapshot.Symbols.Count)
            {
                throw new ArgumentException("Index universe snapshot contains duplicate symbols.");
            }
        }
    }

    /// <summary>
    /// SpecifyKind makes the value read as UTC whatever its Kind. For example, 2024-06-18 02:00 UTC
    /// is 22:00 on June 17 in New York (UTC-4), so the exchange date is 2024-06-17.
    /// </summary>
    public static DateOnly ExchangeDate(DateTime utcTime) => DateOnly.FromDateTime(
        TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(utcTime, DateTimeKind.Utc),
            EasternTimeZone));

    public bool IsMember(string ticker, DateTime utcTime) =>
        MembersOn(ExchangeDate(utcTime)).Contains(ticker);

    public IReadOnlySet<string> MembersOn(DateOnly date)
    {
        RequireCoverage(date, date);
        // On an exact match the found index is used as is. For dates Jan 2 and Jun 18, looking up
        // Mar 1 gives ~1 = -2; then ~(-2) - 1 = 0, which selects the Jan 2 snapshot.
        var found = Array.BinarySearch(_effectiveDates, date);
        if (found < 0)
        {
            found = ~found - 1;
        }

        return _members[found];
    }

    /// <summary>
    /// Rejects reversed ranges and any range that extends past either coverage bound. MembersOn
    /// passes a single date as both bounds.
    /// </summary>
    public void RequireCoverage(DateOnly start, DateOnly end)
    {
        if (end < start || start < _coverageStart || end > _coverageEnd)
        {
            throw new ArgumentException(
                $"{IndexId} index universe {Version} does not cover "
                + $"{start:yyyy-MM-dd}..{end:yyyy-MM-dd}; loaded coverage is "
                + $"{_coverageStart:yyyy-MM-dd}..{_coverageEnd:yyyy-MM-dd}.");
        }
    }

    public string[] Union(DateOnly start, DateOnly end)
    {
        RequireCoverage(start, end);
        // Seeding the result with the snapshot in force at start captures a snapshot that took
        // effect before the range. The loop then adds each snapshot that begins within start..end.
        // For dates Jan 2 and Jun 18, the range Mar 1..Jul 1 gives the union of both sets.
        var result = new HashSet<string>(MembersOn(start), StringComparer.Ordinal);
        for (var index = 0; index < _effectiveDates.Length; index++)
        {
            if (_effectiveDates[index] < start)
            {
                continue;
            }

            if (_effectiveDates[index] > end)
            {
                // The dates are ascending, so no later snapshot can fall inside the range.
                break;
            }

            result.UnionWith(_members[index]);
        }

        // Sorting ordinally makes the returned array's order deterministic for the same input.
        return result.Order(StringComparer.Ordinal).ToArray();
    }
}
