namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Capability marker: the broker executes the client's protective exits itself and reports
/// their executions, so no local protection loop is needed.
/// </summary>
public interface ILiveBrokerNativeProtectionExecutionSource
{
}
