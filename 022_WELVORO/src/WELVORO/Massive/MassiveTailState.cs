using WELVORO.Core.Models;
using WELVORO.Massive;

namespace WELVORO.Data.Loading;

/// <summary>
/// Marks the tails of Massive bar files written before unsettled tails were tracked. A file's
/// tail is its last stored bar; unless coverage confirms data past it, a marker file beside the
/// archive records the tail as provisional.
/// </summary>
internal static class MassiveTailState
{
    /// <summary>One archive's symbol, path and last stored bar time.</summary>
    internal sealed record TailDeclaration(string Symbol, string ArchivePath, DateTime EndValueUtc);

    /// <summary>
    /// Visits the Massive bar files of <paramref name="timeframe"/> under every asset folder of
    /// <paramref name="dataFolder"/> and returns how many tails it marked. Files already marked,
    /// empty files and files whose coverage <paramref name="confirm"/> vouches for are left as
    /// they are.
    /// </summary>
    internal static int MarkLegacy(
        string dataFolder,
        Timeframe timeframe,
        CancellationToken token,
        Func<TailDeclaration, MarketDataCoverageIdentity?> confirm)
    {
        if (!Directory.Exists(dataFolder))
            return 0;
        string folder = timeframe == Timeframe.Second ? Resources.Messages.DT()
            : timeframe == Timeframe.Minute ? Resources.Messages.Ds()
            : timeframe == Timeframe.Minutes(15) ? Resources.Messages.br()
            : timeframe == Timeframe.Hour ? Resources.Messages.Dt()
            : Resources.Messages.En();
        int marked = 0;
        foreach (string assetFolder in Directory.EnumerateDirectories(dataFolder))
        {
            string directory = Path.Combine(assetFolder, Resources.Messages.bg(), folder);
            if (!Directory.Exists(directory))
                continue;
            foreach (string path in Directory.EnumerateFiles(directory, "*" + Resources.Messages.bS()))
            {
                token.ThrowIfCancellationRequested();
                string marker = path + MassiveDataService.LegacyProvisionalTailsMarker;
                if (File.Exists(marker) || MassiveDataService.ReadLastTimestampUtc(path) is not { } endUtc)
                    continue;
                var declaration = new TailDeclaration(Path.GetFileNameWithoutExtension(path).ToUpperInvariant(), path, endUtc);
                if (confirm(declaration) is not null)
                    continue;
                File.WriteAllText(marker, endUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                marked++;
            }
        }
        return marked;
    }
}
