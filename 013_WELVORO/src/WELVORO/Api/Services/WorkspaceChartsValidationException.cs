namespace WELVORO.Api.Services;

/// <summary>A workspace id or layout that the workspace-charts store refuses.</summary>
public sealed class WorkspaceChartsValidationException(string message) : Exception(message);
