namespace WELVORO.Api.Services;

/// <summary>
/// The cTrader security-master refresh that the live service and the cTrader account-data
/// factory are handed; neither calls into it.
/// </summary>
public sealed class CTraderSecurityMasterRefreshService
{
}
