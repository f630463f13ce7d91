/*
 * Enumerates listener security modes; LoopbackOnly is zero, so the enum's default value.
 */
namespace WELVORO.BrokerManager.Security;

public enum BrokerManagerListenerSecurityMode
{
    LoopbackOnly = 0,
    TlsBearer = 1
}
