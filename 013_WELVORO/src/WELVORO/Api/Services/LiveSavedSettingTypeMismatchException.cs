namespace WELVORO.Api.Services;

/// <summary>A saved setting was updated through the route of the other type (a session as a portfolio, or back).</summary>
public sealed class LiveSavedSettingTypeMismatchException(string message) : InvalidOperationException(message);
