namespace WELVORO.Api.Models;

/// <summary>
/// The session kinds a live start request names: the rule-based (algorithm) kind and the manual
/// kind, both entries of the message table.
/// </summary>
public static class LiveSessionKinds
{
    public static string RuleBased => Localization.Messages.AlgorithmSessionKind();

    public static bool IsManual(string? sessionKind) =>
        sessionKind is not null
        && string.Equals(sessionKind, Localization.Messages.ManualSessionKind(), StringComparison.Ordinal);
}
