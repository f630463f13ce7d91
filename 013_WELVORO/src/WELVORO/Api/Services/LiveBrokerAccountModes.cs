namespace WELVORO.Api.Services;

/// <summary>The account modes that a live account key carries.</summary>
public static class LiveBrokerAccountModes
{
    public const string Paper = "paper";
    public const string Live = "live";
}
