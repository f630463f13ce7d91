namespace WELVORO.Core.Security;

/// <summary>Where an effective credential pair, or a migrated one, came from.</summary>
public static class BrokerCredentialSources
{
    /// <summary>No pair: the same text as a status's default source.</summary>
    public const string None = "None";
    public const string Configuration = "configuration";
    public const string SavedSettings = "savedSettings";
    public const string BinanceConfiguration = "binanceConfiguration";
    public const string PowerShellBootstrap = "powerShellBootstrap";
    public const string Vault = "vault";
    public const string VaultDisabled = "vaultDisabled";
    public const string EnvironmentOverride = "environmentOverride";
    public const string OfficialBinding = "officialBinding";
}
