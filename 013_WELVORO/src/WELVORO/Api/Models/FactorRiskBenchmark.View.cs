/*
 * Lets the benchmark records be built with object initializers even though they are positional:
 * each parameterless constructor hands the primary constructor empty strings, zeros, nulls and
 * fresh empty collections, and each alias property reads and writes a positional member under
 * another name. An alias has no storage of its own, so setting both CustomAsOf and AsOfDate in one
 * initializer leaves whichever was assigned last. Members with their own storage, such as Eligible
 * or the covariance values, start at their defaults unless set.
 */
namespace WELVORO.Api.Models;

// The benchmark comparison's members as FactorRiskBenchmarkService sets and reads them: each record
// is built member by member, and a name the service uses for a positional member reads that member.

public sealed partial record FactorRiskBenchmarkRequest
{
    /// <summary>The stored factor-risk snapshot (run) that the benchmark is compared with.</summary>
    public string? SnapshotId { get; init; }
    public string? CustomName { get; init; }
    public string? CustomCurrency { get; init; }
    /// <summary>
    /// Reads and writes AsOfDate, so a null date given here clears it.
    /// </summary>
    public DateOnly? CustomAsOf { get => AsOfDate; init => AsOfDate = value; }
    public List<FactorRiskCustomBenchmarkHolding>? CustomHoldings { get => Holdings; init => Holdings = value; }
}

public sealed partial record FactorRiskBenchmarkHolding
{
    /// <summary>
    /// Starts every text member empty, the weight at zero and the flag false; the initializer then
    /// overwrites whatever the service sets.
    /// </summary>
    public FactorRiskBenchmarkHolding() : this(string.Empty, string.Empty, string.Empty, 0d, false, string.Empty) { }

    public string? Identifier { get => CusipReference; init => CusipReference = value!; }
    /// <summary>
    /// Shares storage with PercentageWeight and passes the value through unchanged, with no
    /// scaling.
    /// </summary>
    public double Weight { get => PercentageWeight; init => PercentageWeight = value; }
    /// <summary>
    /// Has its own storage, apart from the positional members, and stays false unless an
    /// initializer sets it.
    /// </summary>
    public bool Eligible { get; init; }
}

public sealed partial record FactorRiskBenchmarkHoldings
{
    /// <summary>
    /// The collection member starts empty rather than null, so it can be enumerated before anything
    /// fills it.
    /// </summary>
    public FactorRiskBenchmarkHoldings() : this(string.Empty, string.Empty, null, null, null, 0d, [], string.Empty, string.Empty, default, string.Empty, string.Empty) { }
}

public sealed partial record FactorRiskBenchmarkRow
{
    /// <summary>
    /// Each of the four dictionaries is a new instance, so rows built this way never share a map.
    /// </summary>
    public FactorRiskBenchmarkRow() : this(string.Empty, string.Empty, string.Empty, null, null, null, null,
        new Dictionary<string, double>(), new Dictionary<string, double>(), new Dictionary<string, double>(), new Dictionary<string, double>()) { }

    public bool Eligible { get; init; }
}

public sealed partial record FactorRiskBenchmarkFactor
{
    public FactorRiskBenchmarkFactor() : this(string.Empty, string.Empty, 0d, null, null, null) { }

    public string? Kind { get; init; }
    /// <summary>
    /// Both exposures map onto the matched members, so a benchmark exposure set here is what
    /// MatchedBenchmarkExposure returns.
    /// </summary>
    public double? BenchmarkExposure { get => MatchedBenchmarkExposure; init => MatchedBenchmarkExposure = value; }
    public double? ActiveExposure { get => MatchedActiveExposure; init => MatchedActiveExposure = value; }
    /// <summary>
    /// The four covariance values are separate fields that start at zero; nothing here derives one
    /// from another.
    /// </summary>
    public double CovarianceVariance { get; init; }
    public double CovarianceMarginalRisk { get; init; }
    public double CovarianceRisk { get; init; }
    public double CovarianceSignedRisk { get; init; }
}

public sealed partial record FactorRiskBenchmarkResponse
{
    /// <summary>
    /// The three counts start at zero and the three list members as empty collections.
    /// </summary>
    public FactorRiskBenchmarkResponse() : this(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, default,
        null, null, null, null, null, null, 0, [], 0, 0, [], []) { }

    public string? BenchmarkId { get; init; }
    public string? PortfolioSnapshotId { get; init; }
    /// <summary>
    /// A non-nullable alias of AsOfDate, which reads as default(DateOnly) when no date was given.
    /// </summary>
    public DateOnly PortfolioAsOf { get => AsOfDate; init => AsOfDate = value; }
    public DateOnly? BenchmarkAsOf { get; init; }
    public DateOnly? FiledOn { get; init; }
    public DateTimeOffset? AcceptedAtUtc { get; init; }
    public double ReportedBenchmarkTotalWeight { get; init; }
    public string? FactorExposureScope { get; init; }
    public double MatchedBenchmarkWeight { get; init; }
    public int MatchedCount { get; init; }
    public int EligibleCount { get; init; }
    public int BenchmarkHoldingCount { get; init; }
    public string? SourceUrl { get; init; }
    public string? SourceHash { get; init; }
    public DateTimeOffset RetrievedAtUtc { get; init; }
    public string? RightsBasis { get; init; }
    public string? MetadataBasis { get; init; }
    /// <summary>
    /// Starts empty, so a response with nothing to report holds an empty list rather than null.
    /// </summary>
    public IReadOnlyList<string> Diagnostics { get; init; } = [];
}
