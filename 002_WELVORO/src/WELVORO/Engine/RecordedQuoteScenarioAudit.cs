using WELVORO.Core.Models;

namespace WELVORO.Engine;

/// <summary>
/// Summarizes the raw quote population a scenario was separated from and the effect of its
/// captured quote transform.
/// </summary>
public sealed record RecordedQuoteScenarioAudit
{
    /// <summary>
    /// Gets the instrument whose market record contained the scenario.
    /// </summary>
    public required string InstrumentId { get; init; }

    /// <summary>
    /// Gets the canonical symbol identifier of the audited scenario.
    /// </summary>
    public required string Symbol { get; init; }

    /// <summary>
    /// Gets the temporally isolated scenario, including its complete source provenance and
    /// crossed-quote repair attribution.
    /// </summary>
    public required RecordedQuoteScenario Scenario { get; init; }

    /// <summary>
    /// Gets the named identity of the preserving quote transformation.
    /// </summary>
    public required string TransformRevision { get; init; }

    /// <summary>
    /// Gets the instrument tick size used by the transform.
    /// </summary>
    public required decimal TickSize { get; init; }

    /// <summary>
    /// Gets the number of raw quotes inside the scenario interval.
    /// </summary>
    public required long RawAcceptedQuoteCount { get; init; }

    /// <summary>
    /// Gets the number of transformed quotes preserved by the scenario.
    /// </summary>
    public required long TransformedQuoteCount { get; init; }

    /// <summary>
    /// Gets the number of transformed quotes that differ from their raw counterparts.
    /// </summary>
    public required long ChangedQuoteCount { get; init; }

    /// <summary>
    /// Gets the first raw quote exchange timestamp, when one exists.
    /// </summary>
    public DateTime? FirstQuoteUtc { get; init; }

    /// <summary>
    /// Gets the last raw quote exchange timestamp, when one exists.
    /// </summary>
    public DateTime? LastQuoteUtc { get; init; }

    /// <summary>
    /// Gets the minimum raw best-bid/best-offer spread, when one exists.
    /// </summary>
    public decimal? MinimumRawSpread { get; init; }

    /// <summary>
    /// Gets the maximum raw best-bid/best-offer spread, when one exists.
    /// </summary>
    public decimal? MaximumRawSpread { get; init; }

    /// <summary>
    /// Gets the minimum transformed spread, when one exists.
    /// </summary>
    public decimal? MinimumEffectiveSpread { get; init; }

    /// <summary>
    /// Gets the maximum transformed spread, when one exists.
    /// </summary>
    public decimal? MaximumEffectiveSpread { get; init; }
}
