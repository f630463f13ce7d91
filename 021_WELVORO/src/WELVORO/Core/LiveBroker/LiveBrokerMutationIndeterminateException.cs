namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Signals that a broker mutation may have been applied, leaving order state unknown.
/// </summary>
public sealed class LiveBrokerMutationIndeterminateException(string message) : InvalidOperationException(message);
