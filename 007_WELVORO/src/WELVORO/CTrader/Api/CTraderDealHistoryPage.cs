/*
 * Holds one page of deal history and whether more pages remain.
 */
namespace WELVORO.CTrader.Api;

public sealed record CTraderDealHistoryPage(
    IReadOnlyList<ProtoOADeal> Deals,
    bool HasMore);
