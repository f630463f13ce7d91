using WELVORO.Core.MarketData;

namespace WELVORO.Api.Services;

/// <summary>
/// Record equality also compares the callbacks, resolvers and object members, so bindings with
/// identical settings can still compare unequal.
/// </summary>
public sealed record LiveMarketDepthBinding(
    string Provider,
    object LicenseKey,
    string Symbol,
    long AccountNumber,
    object ConnectorOptions,
    string IbConnectorPassword,
    Func<DateTime, DateTime> EntryTimeResolver,
    Func<DateTime, DateOnly> EntryDateResolver,
    decimal? PointValue,
    bool Required,
    bool IsShort,
    bool IncludeAdditionalSymbols,
    Action<IReadOnlyList<TradePrint>> OnShadowTradePrints,
    Action<DepthSnapshot> OnExecutionProviderDepthSnapshot)
{
}
