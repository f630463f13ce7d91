using WELVORO.Api.Services.Instruments;
using WELVORO.Core.Configuration;
using WELVORO.Core.Services;

public partial class Program
{
    /// <summary>
    /// The instrument manager's services: the overrides and custom instruments of the symbol
    /// database, the broker mappings (one JSON file each under the data folder's
    /// instrument-mappings folder), the trading-hours resolution and the group import. Its routes
    /// stay unmapped: MapInstrumentManagerEndpoints names them from Localization.Messages.
    /// </summary>
    static partial void AddInstrumentServices(IServiceCollection services, WelvoroConfiguration configuration)
    {
        services.AddSingleton(new InstrumentOverrideStore(configuration.DataFolder!));
        services.AddSingleton(sp => new InstrumentMappingStore(Path.Combine(configuration.DataFolder!, "instrument-mappings"),
            sp.GetRequiredService<ILogger<InstrumentMappingStore>>()));
        services.AddSingleton<TradingHoursResolutionService>();
        services.AddSingleton<InstrumentGroupImportService>();
    }
}
