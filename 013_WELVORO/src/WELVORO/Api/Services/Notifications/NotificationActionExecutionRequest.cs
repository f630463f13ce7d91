namespace WELVORO.Api.Services.Notifications;

/// <summary>
/// Carries the configurator-defined reply execution context from the bell popover / Telegram reply
/// into the notification action executor. Each call describes one configurator reply.
/// </summary>
public sealed record NotificationActionExecutionRequest
{
    /// <summary>Configurator reply id (e.g. <c>analyze</c>, <c>open_chart</c>, <c>run_screener</c>).</summary>
    public string? ActionId { get; init; }

    /// <summary>The live session the action targets.</summary>
    public string? TargetSessionId { get; init; }

    /// <summary>The account key the target session must trade on; null for any.</summary>
    public string? TargetAccountKey { get; init; }

    /// <summary>The instance key the target session must carry; blank for any.</summary>
    public string? TargetInstanceKey { get; init; }

    /// <summary>Raw user-supplied option text (from the bell input or Telegram reply prefix).</summary>
    public string? UserInput { get; init; }

    /// <summary>Sanitised free-text input selected from client-side history suggestions.</summary>
    public string? SanitizedInput { get; init; }

    /// <summary>
    /// Run identifier of the advanced execution for the current notification.
    /// Actions that don't require a finished run ignore this.
    /// </summary>
    public string? RunId { get; init; }

    /// <summary>Input values defined for the configurator reply.</summary>
    public IReadOnlyDictionary<string, object>? ActionInputs { get; init; }

    /// <summary>
    /// Compute backend preset identifier for numeric optimization orchestrations dispatched for the
    /// current notification; <c>null</c> when no backend override is required.
    /// </summary>
    public string? NumericProfileId { get; init; }

    /// <summary>When false, executor must skip LLM inference and return the configured no-LLM action result.</summary>
    public bool UseLlm { get; init; } = true;

    /// <summary>Optional callback that receives feedback text while the action executes.</summary>
    public Func<string?, Task>? OnFeedback { get; init; }

    /// <summary>The reply's parameters, the button's merged with the caller's.</summary>
    public IReadOnlyDictionary<string, object?>? Parameters { get; init; }

    /// <summary>The word the reply was pressed with.</summary>
    public string? ActionWord { get; init; }

    /// <summary>True when the entry is taken after the alert's buttons expired.</summary>
    public bool LateEntry { get; init; }
}
