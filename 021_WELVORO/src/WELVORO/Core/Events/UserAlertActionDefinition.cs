namespace WELVORO.Core.Events;

/// <summary>
/// One clickable action (button) attached to a user-alert message or to
/// an op-completion / anomaly / control-outcome event. Mirrors the
/// Telegram inline-keyboard / Discord-button vocabulary so adapters can
/// render them without knowing the originating event type.
/// </summary>
/// <param name="Code">Short callback-data code (3-8 chars typical).
///   Stable across messages so a button click survives an WELVORO restart
///   inside the reply window — the adapter resolves it back to
///   <see cref="ActionId"/> + parameters via its CodeMap.</param>
/// <param name="Label">User-visible label, e.g. "Take profit", "Force flat".</param>
/// <param name="ActionId">WELVORO-side action ID, e.g. "strategy.takeProfit",
///   "system.forceFlat". The button-click handler uses this to resolve
///   the runtime handler.</param>
/// <param name="Parameters">Default parameter bag merged with the
///   click-time payload (if any) before the action runs. Keep values
///   JSON-serialisable.</param>
/// <param name="TargetSessionId">Restrict button rendering to a specific
///   UI / chat session. Null → broadcast to every active UI session.</param>
/// <param name="TargetInstanceKey">Restrict to a specific in-process
///   strategy instance. Null → applies to whichever instance&apos;s event
///   carried the button.</param>
public sealed record UserAlertActionDefinition
{
    /// <summary>
    /// Code, Label and ActionId are required, so an object initializer that leaves any of them out
    /// does not compile.
    /// </summary>
    public required string Code { get; init; }
    public required string Label { get; init; }
    public required string ActionId { get; init; }
    /// <summary>
    /// Each instance starts with its own empty dictionary, but a with-copy shares it, and record
    /// equality compares it by reference, so matching contents alone don't make two definitions
    /// equal.
    /// </summary>
    public Dictionary<string, object?> Parameters { get; init; } = new();
    public string? TargetSessionId { get; init; }
    public string? TargetInstanceKey { get; init; }
}
