using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace App.Conversion;

/// <summary>
/// Where a backtest's local data lives: the market folder of a feed's account and the bar file of
/// a symbol at a timeframe under the data folder.
/// </summary>
internal static partial class BacktestDataPaths
{
    /// <summary>
    /// The market folder that holds a local-history feed's downloads for an account (cTrader keeps
    /// one folder per numeric account); null for feeds that share the default market folders or
    /// when the account is no positive number.
    /// </summary>
    internal static string? ResolveHistoricalDataPath(string? feed, string? account)
    {
        if (!CTraderVenueSupport.UsesLocalHistoricalDataPaths(feed)
            || !long.TryParse(account?.Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out long accountId))
        {
            return null;
        }

        return CTraderVenueSupport.ResolveHistoricalMarketFolder(accountId);
    }

    /// <summary>
    /// The bar file of a symbol at a timeframe: ticks, seconds, daily and minute bars each in their
    /// own folder, any other timeframe in its source-bar folder. The market folder is the one that
    /// is passed, else the feed account's, else the asset class default.
    /// </summary>
    internal static string GetDataFilePath(
        string dataRoot,
        string feed,
        string? account,
        Symbol symbol,
        Timeframe timeframe,
        bool quotes,
        bool ctraderQuoteCandles,
        string? marketFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        ArgumentNullException.ThrowIfNull(symbol);
        // Quote ticks and cTrader quote candles are stored in the tick and bar files of the
        // account's market folder; the flags pick no other file.
        string? folder = marketFolder ?? ResolveHistoricalDataPath(feed, account);
        if (quotes || timeframe.IsTick)
            return BinaryBarReader.GetTickBinaryPath(dataRoot, symbol, folder);
        if (timeframe.IsSecond)
            return BinaryBarReader.GetSecondBinaryPath(dataRoot, symbol, folder);
        if (timeframe == Timeframe.Daily)
            return BinaryBarReader.GetDailyBinaryPath(dataRoot, symbol, folder);
        if (timeframe == Timeframe.Minute)
            return BinaryBarReader.GetBinaryPath(dataRoot, symbol, folder);
        return BinaryBarReader.GetSourceBarBinaryPath(dataRoot, symbol, timeframe, folder);
    }
}
