namespace WELVORO.Api.Models;

/// <summary>The status a manual-forward session reports while it prepares its bars.</summary>
public static class ManualForwardSessionStatus
{
    public const string Configuring = "Configuring";
}
