/*
 * Holds an immutable history snapshot for a session: identity and schema fields, timestamps,
 * counters, the start request, participants, results, signal data and optional drawings. Members
 * are init-only, so a changed copy is made with a with-expression.
 */
using System.Text.Json;

namespace WELVORO.Api.Models;

public sealed record ManualForwardHistoryRecord
{
    public Guid? Id { get; init; }
    public string OwnerId { get; init; } = string.Empty;
    public int SchemaVersion { get; init; }
    public string SessionId { get; init; } = string.Empty;
    public string Mode { get; init; } = string.Empty;
    /// <summary>
    /// Timestamps are kept both as strings and as DateTime values, and nothing here keeps the two
    /// in step.
    /// </summary>
    public string CreatedUtc { get; init; } = string.Empty;
    public string? StartedUtc { get; init; }
    public string? CompletedUtc { get; init; }
    public DateTime CreatedUtcParsed { get; init; }
    public DateTime? StartedUtcParsed { get; init; }
    public DateTime? CompletedUtcParsed { get; init; }
    public DateTime UpdatedUtcParsed { get; init; }
    public DateTime FirstSignalUtcParsed { get; init; }
    public DateTime LastSignalUtcParsed { get; init; }
    public DateTime? LastReplayCommandUtcParsed { get; init; }
    public int ProcessedOrderCount { get; init; }
    public int ClosedTradeCount { get; init; }
    /// <summary>
    /// Every required member must be set in each object initializer or the code won't compile.
    /// Under record equality the lists compare by reference, not by contents.
    /// </summary>
    public required ManualForwardSessionStartRequest Request { get; init; }
    public required List<ManualForwardHistoryParticipant> Participants { get; init; }
    public required ManualForwardResultsResponse SnapshotResults { get; init; }
    public required long ResultsVersion { get; init; }
    public required List<ManualForwardSignalEntry> SignalEntries { get; init; }
    public required List<ManualForwardSignalDecisionDto> SignalDecisions { get; init; }
    /// <summary>
    /// Raw JSON kept unparsed; null when absent.
    /// </summary>
    public JsonElement? SignalEvaluationInputs { get; init; }
    public DateTime? LastProcessedSignalCreatedUtcParsed { get; init; }
    public string? ConfigurationName { get; init; }
    public Guid? ConfigurationId { get; init; }
    public JsonElement? Drawings { get; init; }
    public DateTime? DrawingsUpdatedAtUtc { get; init; }
}
