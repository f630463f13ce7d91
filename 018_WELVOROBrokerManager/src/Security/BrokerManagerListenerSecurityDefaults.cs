namespace WELVORO.BrokerManager.Security;

/// <summary>
/// The fixed names of the listener boundary: the loopback bind literal, which Kestrel maps to
/// both loopback addresses, and the Authorization scheme of the bearer token.
/// </summary>
public static class BrokerManagerListenerSecurityDefaults
{
    public const string LoopbackLiteral = "localhost";
    public const string BearerScheme = "Bearer";
}
