namespace App.Datafeeds;

/// <summary>
/// A source's answer for one request: Ready, or why not. Unsupported and Blocked mean the source
/// cannot serve it; Indeterminate that the request is not this source's to claim.
/// </summary>
internal sealed record DataSourceResult(DataSourceResult.State Status, string? Reason)
{
    internal enum State
    {
        Ready,
        Unsupported,
        Blocked,
        Indeterminate,
    }

    public static DataSourceResult Ready { get; } = new(State.Ready, null);

    public bool IsReady => Status == State.Ready;

    public static DataSourceResult Unsupported(string reason) => new(State.Unsupported, reason);

    public static DataSourceResult Blocked(string reason) => new(State.Blocked, reason);

    public static DataSourceResult Indeterminate(string reason) => new(State.Indeterminate, reason);
}
