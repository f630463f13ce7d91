namespace WELVORO.Api.Services;

/// <summary>Thrown when the node's UI command API is switched off (Ui.RemoteControlEnabled).</summary>
public sealed class UiControlDisabledException() : InvalidOperationException("UI command API is disabled on this node.");
