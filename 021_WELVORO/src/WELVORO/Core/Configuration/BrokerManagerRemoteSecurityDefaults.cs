namespace WELVORO.Core.Configuration;

/// <summary>Security modes of a broker manager that is reached from another machine.</summary>
public static class BrokerManagerRemoteSecurityDefaults
{
    /// <summary>The mode of a manager serving remote follower relays over TLS with a bearer token.</summary>
    public const string FollowerMode = "follower";
}
