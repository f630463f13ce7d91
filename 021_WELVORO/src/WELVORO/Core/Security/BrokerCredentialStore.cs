namespace WELVORO.Core.Security;

/// <summary>Layout of the credential vault inside the data folder.</summary>
public static class BrokerCredentialStore
{
    public const string CredentialDirectory = "credentials";
    public const string FileName = "broker-credentials.json";
    /// <summary>Directory used as the cross-process lock beside the store.</summary>
    public const string LockName = "broker-credentials.lock";
    public const string LockDescription = "broker credential store";
}
