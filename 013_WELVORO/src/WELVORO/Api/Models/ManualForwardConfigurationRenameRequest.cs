namespace WELVORO.Api.Models;

/// <summary>A request to rename a stored manual-forward configuration.</summary>
public sealed record ManualForwardConfigurationRenameRequest(string NewName);
