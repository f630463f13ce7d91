namespace WELVORO.Api.Services;

/// <summary>The session's broker offers no market-depth stream.</summary>
public sealed class LiveMarketDepthNotSupportedException(string message) : NotSupportedException(message);

/// <summary>The session's broker offers no market-by-order book.</summary>
public sealed class LiveMarketByOrderNotSupportedException(string message) : NotSupportedException(message);
