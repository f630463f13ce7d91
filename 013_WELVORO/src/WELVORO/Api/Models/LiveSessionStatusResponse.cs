/*
 * Reports one live session's state: identity and configuration, broker account, run status and
 * errors, the freshness of live input, and its execution accounts, positions, orders, trades and
 * action buttons.
 */
namespace WELVORO.Api.Models;

/// <summary>
/// Status of one live session, as the status handler, the session list, the MCP tools and the
/// required-session supervisor read it.
/// </summary>
public sealed class LiveSessionStatusResponse
{
    public string Id { get; init; } = string.Empty;
    // The fleet overview reads the id and broker under these names.
    [System.Text.Json.Serialization.JsonIgnore]
    public string SessionId => Id;
    /// <summary>
    /// Both aliases carry JsonIgnore, so the serialized output has the id and broker only once,
    /// under Id and BrokerId.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Broker => BrokerId;
    public bool Paused { get; init; }
    public string? InstanceKey { get; init; }
    public string? PortfolioId { get; init; }
    public string? SavedConfigurationName { get; init; }
    public string? Algorithm { get; init; }
    public string? Symbol { get; init; }
    public string? DataResolution { get; init; }
    public string? BrokerId { get; init; }
    public long AccountId { get; init; }
    public string? AccountCode { get; init; }
    public string? BrokerAccountId { get; init; }
    /// <summary>
    /// Nullable, so an unknown demo state stays distinct from false.
    /// </summary>
    public bool? IsDemo { get; init; }
    public string Status { get; init; } = string.Empty;
    public string? Error { get; init; }
    public string? LastBrokerError { get; init; }
    public DateTime StartedAt { get; init; }
    public DateTime? LastBarTimestamp { get; init; }
    public string? LiveInputStatus { get; init; }
    public string? LiveInputDetails { get; init; }
    /// <summary>
    /// The stale flag is stored next to the last-input and fault times rather than computed from
    /// them.
    /// </summary>
    public bool IsLiveInputStale { get; init; }
    public DateTime? LastLiveInputAtUtc { get; init; }
    public DateTime? LiveInputFaultAtUtc { get; init; }
    /// <summary>
    /// Each list starts empty, so a session without positions, orders or trades still returns empty
    /// lists.
    /// </summary>
    public IReadOnlyList<LiveExecutionAccountDto> ExecutionAccounts { get; init; } = [];
    public IReadOnlyList<LivePositionDto> Positions { get; init; } = [];
    public IReadOnlyList<LiveOrderDto> Orders { get; init; } = [];
    /// <summary>
    /// The owned counts are nullable and stored apart from the Positions list, so they need not
    /// equal its length.
    /// </summary>
    public int? OwnedOpenPositions { get; init; }
    public decimal? OwnedRunningPnl { get; init; }
    public IReadOnlyList<LiveTradeDto> Trades { get; init; } = [];
    public IReadOnlyList<LiveSessionActionButtonDto> ActionButtons { get; init; } = [];
}
