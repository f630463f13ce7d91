/*
 * Two immutable records model futures rolls: a row linking a contract to its successor with roll
 * timing, rule, offset and override values, and a request that sets or clears those overrides.
 */
namespace WELVORO.Api.Models;

public sealed record FuturesRollRowDto(
    string Contract,
    string NextContract,
    DateTime RollTimeUtc,
    DateOnly RollTradingDate,
    string Rule,
    string Source,
    decimal? Offset,
    string OffsetSource,
    DateTime? OffsetFrozenAtUtc,
    DateOnly? LastTradingDate,
    DateOnly? FirstNoticeDate,
    DateOnly? VenueActiveRollDate,
    DateOnly? RuleRollTradingDate,
    DateOnly? RollTradingDateOverride,
    decimal? OffsetOverride);

/// <summary>
/// RollTradingDate arrives as a string, unlike the DateOnly fields of the row record.
/// </summary>
public sealed record FuturesRollOverrideRequest(
    string? Provider,
    string Contract,
    string? RollTradingDate = null,
    decimal? Offset = null,
    bool? Clear = null,
    bool? ClearRollTradingDate = null,
    bool? ClearOffset = null);
