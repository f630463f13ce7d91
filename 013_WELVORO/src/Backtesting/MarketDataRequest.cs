/*
 * Carries every input needed to load market data for one symbol over an optional UTC range,
 * including known coverage ranges and the download and persistence choices.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace Backtesting;

internal sealed record MarketDataRequest(
    string ProjectPath,
    string Symbol,
    string Provider,
    string Timezone,
    Timeframe BaseTimeframe,
    DateTime? FromUtc,
    DateTime? ToUtc,
    bool AllowApproximateFallback,
    IReadOnlyList<MarketDataCoverageRange> MarketDataCoverage,
    bool? DownloadMissingData,
    string DataPersistenceMode
);
