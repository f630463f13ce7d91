/*
 * Contract for a connectable transport: Invoke sends a named call, Callback delivers a name with
 * arguments, ServerVersion defaults to 0.
 */
namespace WELVORO.InteractiveBrokers;

public interface IInteractiveBrokersTwsTransport : IDisposable
{
    event Action<string, object[]>? Callback;

    bool IsConnected { get; }

    void Connect(string host, int port, int clientId);

    void Disconnect();

    void Invoke(string method, params object[] arguments);

    int ServerVersion => 0;
}
