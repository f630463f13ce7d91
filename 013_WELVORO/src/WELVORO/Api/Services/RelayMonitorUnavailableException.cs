namespace WELVORO.Api.Services;

/// <summary>The broker manager's relay monitor could not be reached or read.</summary>
public sealed class RelayMonitorUnavailableException(string message, Exception? innerException = null)
    : Exception(message, innerException);
