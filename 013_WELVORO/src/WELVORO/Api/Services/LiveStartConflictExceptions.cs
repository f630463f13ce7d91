namespace WELVORO.Api.Services;

/// <summary>A live start refused while the release state blocks it (degraded or manually deployed).</summary>
public sealed class LiveReleaseRecoveryBlocksStartException(string message) : InvalidOperationException(message);

/// <summary>A live start refused because the user's trading confirmation changed since it was read.</summary>
public sealed class LiveConfirmationChangedException(string message) : InvalidOperationException(message);
