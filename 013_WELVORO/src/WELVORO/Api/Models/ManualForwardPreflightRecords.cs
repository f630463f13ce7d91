/*
 * Records that carry a manual-forward preflight check: the request with its window and strategies,
 * then the problems and per-instrument coverage it reports, plus a declared-indicator description.
 * The records hold data only and do no validation.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Api.Models;

namespace WELVORO.Api.Models;
/// <summary>
/// IndicatorInfo is nullable, so a declared indicator can be listed without its algorithm details.
/// </summary>
public sealed record ManualForwardDeclaredIndicatorDto(
    string Key,
    string? DefaultName,
    string? DefaultAlias,
    string Source,
    bool EnabledByDefault,
    AlgorithmIndicatorInfo? IndicatorInfo
);

/// <summary>
/// Calling the parameterless constructor sets Strategies to an empty list, not null.
/// </summary>
public sealed record ManualForwardPreflightRequest(
    string Name,
    DateTime? StartUtc,
    DateTime? EndUtc,
    int? WarmupDays,
    List<ManualForwardPreflightStrategyInput> Strategies
)
{
    /// <summary>An empty check: no name, window or strategies.</summary>
    public ManualForwardPreflightRequest() : this(string.Empty, null, null, null, [])
    {
    }
}

/// <summary>
/// Blocking marks whether the problem stops the run, and InstrumentIds names the affected
/// instruments.
/// </summary>
public sealed record ManualForwardPreflightProblemDto(
    string Code,
    string Message,
    bool Blocking,
    List<string> InstrumentIds,
    string? Help
);

/// <summary>
/// This holds the requested window beside the data that is known to be available for one
/// instrument, with the coverage result and the number of gaps.
/// </summary>
public sealed record ManualForwardPreflightInstrumentDto(
    string InstrumentId,
    string Symbol,
    string AccountKind,
    string Timeframe,
    string? Provider,
    string? DataSource,
    string? StrategyId,
    DateTime? AvailableStartUtc,
    DateTime? AvailableEndUtc,
    DateTime RequestedStartUtc,
    DateTime RequestedEndUtc,
    List<ManualForwardTimeRangeDto> AvailableRanges,
    bool CanCoverRequestedRange,
    bool? RangeExtendsBeyondAvailability,
    string Status,
    string? Message,
    string? Help,
    int GapCount
);
