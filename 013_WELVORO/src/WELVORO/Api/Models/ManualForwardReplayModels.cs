using System.Text.Json;

namespace WELVORO.Api.Models;

/// <summary>The error codes a manual-forward request failure carries.</summary>
public static class ManualForwardErrorCode
{
    public const string SessionNotFound = "manual_forward_session_not_found";
    public const string BacktestNotFound = "manual_forward_backtest_not_found";
    public const string InvalidArgument = "manual_forward_invalid_argument";
    public const string InvalidState = "manual_forward_invalid_state";
}

/// <summary>A session's chart drawings as the client last stored them.</summary>
public sealed record ManualForwardDrawingsResponse
{
    public string SessionId { get; init; } = string.Empty;
    public JsonElement? Drawings { get; init; }
    public DateTime? UpdatedAtUtc { get; init; }
}

/// <summary>The operator's decision on one signal.</summary>
public sealed record ManualForwardDecisionRequest
{
    public long SignalId { get; init; }
    public string Decision { get; init; } = string.Empty;
    public string? Note { get; init; }
}

/// <summary>The session's signal decisions.</summary>
public sealed record ManualForwardDecisionsResponse
{
    public string SessionId { get; init; } = string.Empty;
    public List<ManualForwardSignalDecisionDto> Decisions { get; init; } = [];
}

/// <summary>The indicators a participant declares for its chart.</summary>
public sealed record ManualForwardDeclaredIndicatorsRequest
{
    public List<string> IndicatorKeys { get; init; } = [];
}

/// <summary>Turns recorded market-depth replay on for one instrument of a session.</summary>
public sealed record ManualForwardMarketDepthRequest
{
    public string StrategyId { get; init; } = string.Empty;
}

/// <summary>The latest replayed book of one instrument and the book-limit orders resting on it.</summary>
public sealed record ManualForwardMarketDepthResponse
{
    public string SessionId { get; init; } = string.Empty;
    public string InstrumentId { get; init; } = string.Empty;
    public DateTime? BookTimeUtc { get; init; }
    public List<decimal[]> Bids { get; init; } = [];
    public List<decimal[]> Asks { get; init; } = [];
    public bool Exhausted { get; init; }
}

/// <summary>A session's status, sent to the terminals whenever it changes.</summary>
public sealed record ManualForwardStatusWsMessage
{
    public string Type { get; init; } = "manual_forward_status";
    public string SessionId { get; init; } = string.Empty;
    public long Sequence { get; init; }
    public ManualForwardSessionStatusResponse? Session { get; init; }
}
