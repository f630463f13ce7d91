namespace WELVORO.Api.Services;

/// <summary>
/// One broker account a candidate's instrument can be routed to live: the broker asked for, the
/// account's own broker and where it was found, and the names of the sources that offered it.
/// </summary>
public sealed record PortfolioLiveRouteOption(
    string RequestedBrokerId,
    string BrokerId,
    string Source,
    string AccountId,
    string[] SourceNames,
    string AccountCode);
