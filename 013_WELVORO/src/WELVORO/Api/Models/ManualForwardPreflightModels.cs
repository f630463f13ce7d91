/*
 * Immutable record types that describe a manual-forward preflight report. The response carries
 * overall worker timing, failure counters and settings, an account, top-level problems and a list
 * of participant entries. Each participant entry combines one participant's identity, connection,
 * schedule, worker and adapter status with its usable instruments and problems.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Api.Models;

/// <summary>
/// Members marked required must be set in the object initializer, or the code does not compile; the
/// other members fall back to their defaults.
/// </summary>
public sealed record ManualForwardPreflightParticipantDto
{
    public required string RunId { get; init; }
    public required string ParticipantId { get; init; }
    public required string Name { get; init; }
    public bool IsEnabled { get; init; }
    public required string AssetClass { get; init; }
    public required string StockAssetType { get; init; }
    public string? Symbol { get; init; }
    public string? Broker { get; init; }
    public string? Exchange { get; init; }
    public string? Timeframe { get; init; }
    public string? ConnectionId { get; init; }
    public DateTime? LastHeartbeat { get; init; }
    public DateTime? ConnectedAt { get; init; }
    /// <summary>
    /// Collections default to empty lists, so when a producer leaves them unset, consumers can
    /// enumerate them without null checks.
    /// </summary>
    public List<ManualForwardTimeRangeDto> UpcomingRanges { get; init; } = [];
    public bool IsConnected { get; init; }
    /// <summary>
    /// A nullable bool gives three states: true, false, or null when no value was set.
    /// </summary>
    public bool? MarketOpen { get; init; }
    public string? ScheduleTimeZone { get; init; }
    public int WorkerMaxConcurrency { get; init; }
    public DateTime? WorkerLastPollUtc { get; init; }
    public int WorkerConsecutiveFailures { get; init; }
    public int WorkerActiveRequests { get; init; }
    public string? WorkerLastError { get; init; }
    public string? AdapterState { get; init; }
    public string? AdapterLastError { get; init; }
    public bool AdapterRegistered { get; init; }
    public bool IsManualPushVisible { get; init; }
    public List<string> PausedInstruments { get; init; } = [];
    public string Lifecycle { get; init; }
    public List<ManualForwardPreflightInstrumentDto> Usable { get; init; } = [];
    public List<ManualForwardPreflightProblemDto> Problems { get; init; } = [];
    public bool HasWithheldProblems { get; init; }
}

/// <summary>
/// GeneratedAt has no initializer, so it stays DateTime.MinValue unless the producer assigns it.
/// </summary>
public sealed record ManualForwardPreflightResponse
{
    public bool IsReadyForNormalLiveForwarding { get; init; }
    public DateTime? LastCycleUtc { get; init; }
    public DateTime? LastSuccessUtc { get; init; }
    public int ConsecutiveFailures { get; init; }
    public int WorkerMaxConcurrency { get; init; }
    /// <summary>
    /// The default is "Information" when no level is supplied.
    /// </summary>
    public string LogLevel { get; init; } = "Information";
    public int PollIntervalSeconds { get; init; }
    public DateTime? NextCycleUtc { get; init; }
    public ManualForwardPreflightAccountDto Account { get; init; }
    public List<ManualForwardPreflightParticipantDto> Participants { get; init; } = [];
    public List<ManualForwardPreflightProblemDto> Problems { get; init; } = [];
    public DateTime GeneratedAt { get; init; }
}
