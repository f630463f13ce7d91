/*
 * A user alert with source, severity, text and time, which may need acknowledgment. ID is the only
 * member with a setter; the ack listener, timeout and user data are all passed in one
 * RegisterAckListener call.
 */
using welvoro.model.com.io.enums;

namespace welvoro.model.com.io
{
    public interface IUserAlert
    {
        string Source { get; }

        AlertSeverityEnum Severity { get; }

        string Headline { get; }

        string Body { get; }

        long Time { get; }

        bool RequireUserAck { get; }

        long ID { get; set; }

        IUserAlertAckListener AckListener { get; }

        long TimeoutSeconds { get; }

        void RegisterAckListener(IUserAlertAckListener ackListener, long timeoutSeconds, object userdata);

        object UserData { get; }
    }
}
