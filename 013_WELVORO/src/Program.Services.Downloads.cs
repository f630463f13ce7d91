public partial class Program
{
    // The shared cTrader data service, built by the download host from the CTrader section, for the
    // cTrader history provider and the account data factory. The download handlers themselves are
    // unmapped: their routes are not named.
    static partial void AddDownloadServices(IServiceCollection services)
    {
        var host = new AppHost();
        services.AddSingleton(sp => host.CreateCTraderDataService(sp));
    }
}
