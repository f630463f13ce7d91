/*
 * Declares the engine calls for sending an agent's security definitions and for sending named
 * notifications.
 */
namespace welvoro.model.com.engine
{
    public interface IEngine
    {
        void SendSecurityDefinitions(string agentName);
        void SendNotification(INotification notification);
    }

    public interface INotification
    {
        string Name { get; set; }
    }
}
