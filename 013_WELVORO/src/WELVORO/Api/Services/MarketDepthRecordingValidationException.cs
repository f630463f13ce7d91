namespace WELVORO.Api.Services;

/// <summary>Market Depth recording settings that cannot be taken; the message says why.</summary>
public sealed class MarketDepthRecordingValidationException(string message) : Exception(message);
