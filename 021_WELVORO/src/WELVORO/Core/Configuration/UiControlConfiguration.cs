namespace WELVORO.Core.Configuration;

/// <summary>
/// Local desktop UI control guardrails.
/// </summary>
public sealed class UiControlConfiguration
{
    public bool RemoteControlEnabled { get; set; } = true;
    /// <summary>
    /// Milliseconds, so the default 5000 waits five seconds.
    /// </summary>
    public int CommandResultTimeoutMs { get; set; } = 5000;
}
