/*
 * Defines the data shapes for a saved snapshot of live execution state and for the result of a
 * symbol route check. A checkpoint holds a schema version, a creation time and lists of session
 * and portfolio snapshots. Each portfolio snapshot carries its own list of inactive members, which
 * point back to sessions by id and name.
 */
namespace WELVORO.Api.Models;

public sealed record LiveReleaseCheckpoint
{
    public required int SchemaVersion { get; init; }
    public required string Id { get; init; }
    /// <summary>
    /// Being required with a nullable type, this must be assigned in the object initializer, though
    /// null is accepted. Unlike most members, it stays settable after creation, as does IsPinned.
    /// </summary>
    public required string? Label { get; set; }
    public bool IsPinned { get; set; }
    public required DateTime CreatedAtUtc { get; init; }
    /// <summary>
    /// Record equality compares these lists by reference, so two checkpoints with equal contents in
    /// separate list instances are not equal.
    /// </summary>
    public required List<LiveReleaseSessionCheckpoint> Sessions { get; init; }
    public required List<LiveReleasePortfolioCheckpoint> Portfolios { get; init; }
}

public sealed record LiveReleasePortfolioCheckpoint
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required DateTime StartedAtUtc { get; init; }
    public required string Status { get; init; }
    public DateTime? CompletedAtUtc { get; init; }
    public required string? Error { get; init; }
    public required List<LiveReleaseInactiveMemberCheckpoint> InactiveMembers { get; init; }
}

public sealed record LiveReleaseInactiveMemberCheckpoint
{
    public required string SessionId { get; init; }
    public required string SessionName { get; init; }
    public required string Status { get; init; }
    public required DateTime StartedAtUtc { get; init; }
    public DateTime? CompletedAtUtc { get; init; }
    public required string? Error { get; init; }
}

public sealed record LiveReleaseSessionCheckpoint
{
    public required string Id { get; init; }
    public required string PortfolioId { get; init; }
    public required string Name { get; init; }
    public required string BotId { get; init; }
    public required string Symbol { get; init; }
    public required bool LeaderEnabled { get; init; }
    public required string ActiveLeaderBotId { get; init; }
    public required DateTime? StartedAtUtc { get; init; }
    /// <summary>
    /// These state fields stay settable after creation, while the session's identity fields above
    /// are init-only.
    /// </summary>
    public required bool IsPaused { get; set; }
    public required string Status { get; set; }
    public required string LiveStatus { get; set; }
    public required string LastLiveMessage { get; set; }
    public required string TradeExecutionAudit { get; set; }
    public required string SafetyState { get; set; }
    public required string BrokerRequests { get; set; }
}

public sealed record LiveSymbolRouteCheckDto
{
    public required string Symbol { get; init; }
    public required string ServerProfileId { get; init; }
    public required string Broker { get; init; }
    public DateTime? CheckedAtUtc { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an instance built without contracts or rows exposes an empty
    /// list rather than null.
    /// </summary>
    public IReadOnlyList<LiveSymbolRouteContractDto> Contracts { get; init; } = [];
    public IReadOnlyList<LiveSymbolRouteCheckRowDto> Rows { get; init; } = [];
}
