using WELVORO.Api.Models;
using WELVORO.Api.Services.Screener;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Security;
using WELVORO.CTrader.Configuration;

namespace WELVORO.Api.Services;

/// <summary>
/// The venues the program trades and reads data through, each enabled when its sign-in or
/// settings are present: cTrader by a linked identity or an app id, Alpaca and Binance by a
/// configured credential profile, Massive by its key, Rithmic and CQG by their settings, the
/// Interactive Brokers gateway always (it runs on this machine).
/// </summary>
public sealed partial class TradingVenueCatalogService
{
    public TradingVenueCatalogService(WelvoroConfiguration configuration, IBrokerCredentialService credentialService,
        CTraderLinkedIdentityStore linkedIdentityStore, bool useSampleCatalog = false)
    {
        _configuration = configuration;
        _credentialService = credentialService;
        _linkedIdentityStore = linkedIdentityStore;
        _useSampleCatalog = useSampleCatalog;
    }

    /// <summary>
    /// The screener feeds: the markets with local bars, then the enabled live venues that can
    /// feed a screener.
    /// </summary>
    public List<ScreenerFeedEntry> GetVenues(WelvoroConfiguration configuration, IServiceProvider services)
    {
        var catalog = GetCatalog();
        var screenerVenues = catalog with { Venues = catalog.Venues.Where(v => v.Supports(VenueCapability.Screener)).ToList() };
        return ScreenerFeedCatalog.WithEnabledLiveVenues(ScreenerFeedCatalog.Discover(configuration.DataFolder ?? string.Empty), screenerVenues);
    }

    /// <summary>The enabled screener venues with a live feed: where marks are read by default.</summary>
    public List<string> GetDefaultMarkVenueIds(WelvoroConfiguration configuration) =>
        GetCatalog().Venues.Where(v => v.IsEnabled && v.SupportsLiveDataFeed && v.Supports(VenueCapability.Screener))
            .Select(v => v.ProviderId).ToList();

    /// <summary>
    /// The enabled venues whose symbols the depth recording lists (enabled symbols only), in
    /// catalog order.
    /// </summary>
    public List<string> GetDefaultDepthVenueIds(WelvoroConfiguration configuration)
    {
        var recorded = new HashSet<string>(
            (configuration.MarketDepthRecording?.Symbols ?? []).Where(s => s.Enabled).Select(s => s.Provider),
            StringComparer.OrdinalIgnoreCase);
        return GetCatalog().Venues.Where(v => v.IsEnabled && recorded.Contains(v.ProviderId)).Select(v => v.ProviderId).ToList();
    }

    private bool HasCredential(string provider) =>
        _credentialService.ListProfiles(provider).Any(status => status.Configured && !status.Disabled);

    private static TradingVenueCatalogEntry Venue(string providerId, string displayName, bool enabled, bool broker,
        bool liveData, bool historical, bool backfill, bool screener) => new()
    {
        ProviderId = providerId,
        DisplayName = displayName,
        IsEnabled = enabled,
        SupportsBrokerSessions = broker,
        SupportsLiveDataFeed = liveData,
        SupportsHistoricalData = historical,
        SupportsHistoricalBackfill = backfill,
        SupportsBacktestDataFeed = historical,
        SupportsOptimizationDataFeed = historical,
        Capabilities = screener ? [VenueCapability.Screener] : []
    };

    private TradingVenueCatalogEntry BuildFirstVenueEntry() => Venue(TradingVenueIds.CTrader, "cTrader",
        _linkedIdentityStore.GetIdentities().Count > 0 || !string.IsNullOrWhiteSpace(_configuration.CTrader?.ClientId),
        true, true, true, true, true);

    private static TradingVenueCatalogEntry BuildSampleVenueEntry() => Venue(TradingVenueIds.Simulation, "Simulation",
        true, true, true, true, false, false);

    private TradingVenueCatalogEntry BuildSecondVenueEntry() => Venue(TradingVenueIds.Alpaca, "Alpaca",
        HasCredential(TradingVenueIds.Alpaca), false, true, true, true, true);

    private TradingVenueCatalogEntry BuildThirdVenueEntry() => Venue(TradingVenueIds.AlpacaCrypto, "Alpaca Crypto",
        HasCredential(TradingVenueIds.Alpaca), false, true, true, true, true);

    private TradingVenueCatalogEntry BuildFourthVenueEntry() => Venue(TradingVenueIds.AlpacaBroker, "Alpaca Broker",
        HasCredential(TradingVenueIds.Alpaca), true, false, false, false, false);

    private TradingVenueCatalogEntry BuildFifthVenueEntry() => Venue(TradingVenueIds.Binance, "Binance",
        HasCredential(TradingVenueIds.Binance), true, true, true, true, true);

    private static TradingVenueCatalogEntry BuildSixthVenueEntry() => Venue(TradingVenueIds.InteractiveBrokers, "Interactive Brokers",
        true, true, true, true, true, true);

    private static TradingVenueCatalogEntry BuildSeventhVenueEntry() => Venue(TradingVenueIds.InteractiveBrokersCrypto, "Interactive Brokers Crypto",
        true, true, true, false, false, false);

    private TradingVenueCatalogEntry BuildEighthVenueEntry() => Venue(TradingVenueIds.Massive, "Massive",
        !string.IsNullOrWhiteSpace(_configuration.Massive?.ApiKey) || File.Exists(_configuration.Massive?.ApiKeyFilePath),
        false, true, true, true, true);

    private TradingVenueCatalogEntry BuildNinthVenueEntry() => Venue(TradingVenueIds.Rithmic, "Rithmic",
        _configuration.Rithmic?.Enabled == true, true, true, false, false, true);

    private TradingVenueCatalogEntry BuildTenthVenueEntry() => Venue(TradingVenueIds.Cqg, "CQG",
        _configuration.Cqg?.Enabled == true, true, true, false, false, true);

    /// <summary>The data folder's asset-class folders (Cash, Forex, Crypto, Futures).</summary>
    private IEnumerable<string> AssetRootFolders =>
        new[] { "Cash", "Forex", "Crypto", "Futures" }.Select(folder => Path.Combine(_configuration.DataFolder ?? string.Empty, folder));

    /// <summary>The given names that stand as a folder under some asset folder's history folder.</summary>
    private List<string> SelectExistingFolderNames(IEnumerable<string> names) =>
        names.Where(name => AssetRootFolders.Any(root =>
            Directory.Exists(Path.Combine(root, Resources.ProviderCatalog.HistorySubfolderName(), name)))).ToList();

    private static IEnumerable<string> EnumerateFolderNames(string assetFolder, string subfolder)
    {
        var folder = Path.Combine(assetFolder, subfolder);
        return Directory.Exists(folder) ? Directory.EnumerateDirectories(folder).Select(Path.GetFileName).OfType<string>() : [];
    }
}
