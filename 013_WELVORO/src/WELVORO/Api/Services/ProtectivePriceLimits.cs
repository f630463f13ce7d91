namespace WELVORO.Api.Services;

/// <summary>The label the local stop and limit orders that protect a position carry.</summary>
internal static class ProtectivePriceLimits
{
    public const string MsOrderLabel = "WELVORO-PROTECT";
}
