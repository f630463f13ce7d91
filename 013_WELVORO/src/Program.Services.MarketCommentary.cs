using WELVORO.Api.Services;

public partial class Program
{
    static partial void AddMarketCommentaryServices(IServiceCollection services)
    {
        services.AddSingleton<PlatformMarketCommentaryCache>();
        services.AddSingleton<MarketCommentaryChartTags>();
    }
}
