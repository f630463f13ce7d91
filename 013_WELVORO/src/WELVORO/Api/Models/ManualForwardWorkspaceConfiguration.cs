namespace WELVORO.Api.Models;

/// <summary>The workspace a named manual-forward configuration restores: the session it starts.</summary>
public sealed record ManualForwardWorkspaceConfiguration(ManualForwardSessionStartRequest Session);
