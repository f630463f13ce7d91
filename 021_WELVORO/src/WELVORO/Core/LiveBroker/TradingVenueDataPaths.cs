/*
 * Finds where a provider's data lives on disk, either a market-hours schedule file under the data
 * folder or the market folder names scanned for equity daily bars, and decides whether equity bars
 * come from the equity data loader. Provider ids go through TradingVenueIds normalization first.
 * An unknown id makes the schedule lookup return null but makes the folder lookup throw.
 */
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;

namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Resolves canonical on-disk dataset layout.
/// </summary>
public static class TradingVenueDataPaths
{
    /// <summary>
    /// Returns a path only when the file exists, so null covers a missing folder, an unsupported
    /// provider and an absent schedule alike.
    /// </summary>
    public static string? ResolveMarketSchedulePath(string? dataFolder, string providerId, string? profile = null)
    {
        if (string.IsNullOrWhiteSpace(dataFolder))
            return null;

        // TryNormalize folds "ctrader-replica" into "ctrader" and rejects ids it does not list,
        // such as "tradestation", so those ids get no schedule.
        if (!TradingVenueIds.TryNormalize(providerId, out var p))
            return null;

        if (p == TradingVenueIds.Binance)
        {
            // Binance schedules are kept per profile, as binance-<profile>.json with the profile
            // passed through NormalizeProfile; a missing file gives null here and does not fall
            // through to the generic name.
            var binancePath = Path.Combine(dataFolder, "market-hours", "binance-" + BinanceApiConfiguration.NormalizeProfile(profile) + ".json");
            return File.Exists(binancePath) ? binancePath : null;
        }

        // Rithmic and CQG get no schedule file, even if one exists on disk.
        if (TradingVenueIds.IsFuturesVenue(p))
            return null;

        // Only "usa", "alpaca" and "alpaca-crypto" reach the generic file name; ids such as
        // ctrader, massive or simulation return null.
        if (!string.Equals(p, TradingVenueIds.Usa, StringComparison.OrdinalIgnoreCase) && !TradingVenueIds.IsAlpaca(p))
            return null;

        var schedulePath = Path.Combine(dataFolder, "market-hours", p + ".json");
        if (File.Exists(schedulePath))
            return schedulePath;

        return null;
    }

    /// <summary>Folder to scan for equity daily bars for the given provider.</summary>
    public static IReadOnlyList<string> ResolveEquityMarketFolders(string? providerId, string? dataFolder, string? alpacaFeed)
    {
        // Normalize throws on null, blank or unrecognized ids, and every branch below returns one
        // folder or throws, so the list is never empty. Alpaca's folder depends on the data folder
        // and the stock feed.
        var p = TradingVenueIds.Normalize(providerId);
        return p switch
        {
            TradingVenueIds.Usa => new[] { TradingVenueIds.Usa },
            TradingVenueIds.Alpaca => new[] { AlpacaStockFeeds.ResolveMarketFolder(dataFolder, alpacaFeed) },
            TradingVenueIds.InteractiveBrokers => new[] { TradingVenueIds.InteractiveBrokers },
            TradingVenueIds.Massive => new[] { TradingVenueIds.Massive },
            TradingVenueIds.Rithmic => throw new InvalidOperationException(
                $"Equity bar scan is not defined for futures venue '{TradingVenueIds.Rithmic}'."),
            TradingVenueIds.Cqg => throw new InvalidOperationException(
                $"Equity bar scan is not defined for futures venue '{TradingVenueIds.Cqg}'."),
            _ => throw new InvalidOperationException(
                $"No data folder mapping for provider '{p}'. Extend TradingVenueDataPaths.ResolveEquityMarketFolders.")
        };
    }

    /// <summary>True when <see cref="EquityTradingHoursDataLoader"/> should supply bars for this symbol and provider.</summary>
    public static bool ShouldUseEquityDataLoader(string? providerId, Symbol symbol) =>
        symbol.AssetClass == AssetClass.Equity
        && TradingVenueIds.Normalize(providerId) is not (TradingVenueIds.CTrader
            or TradingVenueIds.CTraderReplica
            or TradingVenueIds.Usa
            or TradingVenueIds.Simulation
            or TradingVenueIds.Rithmic
            or TradingVenueIds.Cqg
            or TradingVenueIds.Binance
            or TradingVenueIds.AlpacaCrypto
            or TradingVenueIds.InteractiveBrokersCrypto);
}
