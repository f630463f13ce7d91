using WELVORO.Core.Futures;

namespace WELVORO.Api.Models;

/// <summary>Futures product catalog row: root symbol, exchange, contract
/// specification, listed months and trading hours.</summary>
public sealed record FuturesProductDto(
    string Root, string Exchange, string Description,
    decimal PointValue, decimal TickSize, decimal TickValue,
    string Currency, string ListedMonths, string TradingHoursId);

/// <summary>Request to build a continuous futures series.</summary>
public sealed record FuturesContinuousBuildRequest(
    string? Provider,
    string Root,
    string? Exchange,
    string? Adjustment,
    string? RollMode,
    int? DaysBeforeExpiry,
    List<string>? Resolutions,
    bool? RecomputeOffsets);

/// <summary>Result of a continuous build: the roll events, the per-key counts,
/// the resolutions and the source contracts used.</summary>
public sealed record FuturesContinuousBuildResponse(
    string Root,
    List<FuturesRollEvent> RollEvents,
    Dictionary<string, int> Rights,
    List<string> Resolutions,
    string Source,
    string Adjustment,
    List<FuturesContinuousSourceContractDto> SourceContracts);

/// <summary>A source contract of a continuous series.</summary>
public sealed record FuturesContinuousSourceContractDto(
    string ActiveUid, int Ord, DateOnly? ExpiryDate,
    DateTime? FirstBar, DateTime? LastBar);
