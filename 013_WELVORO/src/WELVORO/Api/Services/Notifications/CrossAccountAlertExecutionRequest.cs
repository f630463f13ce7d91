namespace WELVORO.Api.Services.Notifications;

/// <summary>Parameters for a manual alert's market order leg.</summary>
public sealed record CrossAccountAlertExecutionRequest
{
    /// <summary>
    /// AlertId, Broker, Symbol and Side are required, so an initializer that omits any of them does
    /// not compile. Record equality compares ExecutionParameters, ExcludedBrokers and
    /// OnBrokerLegCompleted by reference, so two requests with equal contents but separate
    /// instances are unequal.
    /// </summary>
    public required string AlertId { get; init; }
    public required string Broker { get; init; }
    public required string Symbol { get; init; }
    public required string Side { get; init; }
    public string? AccountId { get; init; }
    public string? OrderType { get; init; }
    public string? TimeInForce { get; init; }
    public string? Timeframe { get; init; }
    public string? ClientOrderId { get; init; }
    public string? Comment { get; init; }
    /// <summary>
    /// StopLoss, TakeProfit and MatchTolerance stay null when not given, and null is distinct from
    /// zero.
    /// </summary>
    public decimal? StopLoss { get; init; }
    public decimal? TakeProfit { get; init; }
    public decimal? MatchTolerance { get; init; }
    public string? ConfigFilename { get; init; }
    public string? ExpectedStrategy { get; init; }
    public DateTime? ExpectedSignalTimeUtc { get; init; }
    public string? TriggerType { get; init; }
    /// <summary>Underlying stock price at alert entry (for IBKR sizing preview).</summary>
    public decimal? StockPrice { get; init; }
    /// <summary>Stock share quantity from alert sizing (IBKR stock fallback when notional differs).</summary>
    public decimal? ShareQuantity { get; init; }
    /// <summary>Whether the target account is a paper account.</summary>
    public bool IsPaper { get; init; }
    public string? Source { get; init; }
    /// <summary>Additional execution fields forwarded to the broker adapter (lotSize, referencePrice, watermark, API URLs, etc.).</summary>
    public IReadOnlyDictionary<string, object?>? ExecutionParameters { get; init; }
    /// <summary>
    /// When false (default), a broker-rejected order on a demo or paper account is saved as
    /// <c>execution_failed</c> and will not be retried.  Set to true to move it to
    /// <c>deferred_until_live</c> instead, keeping it eligible for future retry when the account
    /// becomes writable.
    /// </summary>
    public bool DeferOnBrokerRejection { get; init; }
    /// <summary>
    /// RetryCount defaults to 0. A with-expression copy shares the same collections and callback
    /// instances.
    /// </summary>
    public int RetryCount { get; init; }
    /// <summary>Broker legs to skip (e.g. already dispatched earlier in the same submit batch).</summary>
    public IReadOnlyList<string>? ExcludedBrokers { get; init; }
    /// <summary>Called after each broker leg completes (used for streaming UI progress).</summary>
    public Func<string, Task>? OnBrokerLegCompleted { get; init; }
}
