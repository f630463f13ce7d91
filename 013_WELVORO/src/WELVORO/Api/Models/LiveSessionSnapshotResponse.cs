namespace WELVORO.Api.Models;

/// <summary>Everything a live session shows at one moment: its status, the broker's view, positions, orders, trades, recent bars and indicators.</summary>
public sealed class LiveSessionSnapshotResponse
{
    public LiveSessionStatusResponse? Session { get; init; }
    public LiveBrokerSnapshotObservationDto? BrokerSnapshot { get; init; }
    public List<LivePositionDto> Positions { get; init; } = [];
    public List<LiveOrderDto> Orders { get; init; } = [];
    public List<LiveLocalOrderDto> LocalOrders { get; init; } = [];
    public List<LiveTradeDto> Trades { get; init; } = [];
    public List<BarDto> RecentBars { get; init; } = [];
    public List<ChartIndicatorSeriesDto> Indicators { get; init; } = [];
    public List<UnavailableChartIndicatorDto> UnavailableIndicators { get; init; } = [];
}
