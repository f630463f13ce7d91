namespace Backtesting;

/// <summary>
/// The scope of the live order request that runs on this call (LiveTradingService's
/// RequestContextLocal): the session and request it came from and, for a send-anyway
/// submission, the offer it answers.
/// </summary>
public sealed record RequestScope(string? SessionId, string? RequestId)
{
    public string? SendAnywayOfferId { get; init; }
}
