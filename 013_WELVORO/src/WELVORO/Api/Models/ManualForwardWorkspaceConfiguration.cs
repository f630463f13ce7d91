namespace WELVORO.Api.Models;

/// <summary>The workspace a named manual-forward configuration restores.</summary>
public sealed record ManualForwardWorkspaceConfiguration;
