namespace WELVORO.Api.Services;

/// <summary>Futures roll settings that cannot be saved; the message says why.</summary>
public sealed class FuturesRollSettingsValidationException(string message) : Exception(message);
