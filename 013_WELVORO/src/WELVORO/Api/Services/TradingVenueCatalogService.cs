/*
 * Builds the list of trading venues and, from each venue's support flags, the provider-ID lists
 * for each capability. It also picks data folder names for an account: names built from the
 * account ID when the ID is positive, otherwise names found under the asset root folders, and
 * otherwise three default names.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;
using WELVORO.CTrader.Configuration;

namespace WELVORO.Api.Services;

public sealed partial class TradingVenueCatalogService
{
    private readonly WelvoroConfiguration _configuration;
    private readonly IBrokerCredentialService _credentialService;
    private readonly CTraderLinkedIdentityStore _linkedIdentityStore;
    private readonly bool _useSampleCatalog;

    public TradingVenueCatalogResponse GetCatalog()
    {
        // The first venue always comes first. When _useSampleCatalog is set, the sample entry goes
        // second. This order carries into every provider-ID list below.
        List<TradingVenueCatalogEntry> venues = [BuildFirstVenueEntry()];
        if (_useSampleCatalog)
        {
            venues.Add(BuildSampleVenueEntry());
        }

        venues.AddRange(
        [
            BuildSecondVenueEntry(),
            BuildThirdVenueEntry(),
            BuildFourthVenueEntry(),
            BuildFifthVenueEntry(),
            BuildSixthVenueEntry(),
            BuildSeventhVenueEntry(),
            BuildEighthVenueEntry(),
            BuildNinthVenueEntry(),
            BuildTenthVenueEntry()
        ]);

        // Each ID list keeps venue order. A venue appears in every list whose flag it sets, so one
        // provider can appear in several lists. RetrievedAtUtc is stamped fresh on each call.
        return new()
        {
            RetrievedAtUtc = DateTime.UtcNow,
            BrokerProviderIds = venues.Where(static v => v.SupportsBrokerSessions).Select(static v => v.ProviderId).ToList(),
            LiveDataFeedProviderIds = venues.Where(static v => v.SupportsLiveDataFeed).Select(static v => v.ProviderId).ToList(),
            HistoricalProviderIds = venues.Where(static v => v.SupportsHistoricalData).Select(static v => v.ProviderId).ToList(),
            HistoricalBackfillProviderIds = venues.Where(static v => v.SupportsHistoricalBackfill).Select(static v => v.ProviderId).ToList(),
            BacktestDataFeedProviderIds = venues.Where(static v => v.SupportsBacktestDataFeed).Select(static v => v.ProviderId).ToList(),
            OptimizationDataFeedProviderIds = venues.Where(static v => v.SupportsOptimizationDataFeed).Select(static v => v.ProviderId).ToList(),
            Venues = venues
        };
    }

    private List<string> ResolveDataFolderNames(long accountId)
    {
        // Zero and negative IDs skip this branch and fall through to folder discovery. For
        // example, accountId 42 yields three candidates, each a prefix followed by "42".
        if (accountId > 0)
        {
            return SelectExistingFolderNames(
            [
                $"{Resources.ProviderCatalog.FirstAccountFolderPrefix()}{accountId}",
                $"{Resources.ProviderCatalog.SecondAccountFolderPrefix()}{accountId}",
                $"{Resources.ProviderCatalog.ThirdAccountFolderPrefix()}{accountId}"
            ]);
        }

        // Names are de-duplicated case-insensitively, so "Abc" and "ABC" from two roots collapse
        // to the first one seen. The result is then sorted case-insensitively.
        var folderNames = AssetRootFolders
            .SelectMany(assetFolder => EnumerateFolderNames(assetFolder, Resources.ProviderCatalog.HistorySubfolderName()))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static folderName => folderName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (folderNames.Count > 0)
        {
            return folderNames;
        }

        // Reached only when discovery finds no folders at all.
        return
        [
            Resources.ProviderCatalog.FirstDefaultFolderName(),
            Resources.ProviderCatalog.SecondDefaultFolderName(),
            Resources.ProviderCatalog.ThirdDefaultFolderName()
        ];
    }
}
