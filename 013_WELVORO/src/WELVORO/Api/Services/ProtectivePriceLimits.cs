namespace WELVORO.Api.Services;

/// <summary>The label the local stop and limit orders that protect a position carry (LiveTradingService piece .67).</summary>
internal static class ProtectivePriceLimits
{
    public const string MsOrderLabel = "WELVORO-PROTECT";
}
