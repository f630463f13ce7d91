namespace WELVORO.Massive;

/// <summary>
/// A status message of the Massive stream: its status code (for example "auth_failed" or
/// "success") and the provider's message, if any.
/// </summary>
public sealed record MassiveStreamStatusEvent(string Status, string? Message);
