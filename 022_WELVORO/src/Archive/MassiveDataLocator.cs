/*
 * Finds the latest date covered by stored bar data for a symbol at a given resolution. GetLastDate
 * maps the resolution to a folder name and passes the trimmed, lowercased symbol to FindLastDate.
 * FindLastDate checks each root folder in turn and reads the first matching file that has a date
 * range.
 */
using System;
using System.IO;
using WELVORO.Data.Loading;
using WELVORO.Massive;

namespace Archive;

internal sealed class MassiveDataLocator
{
    private readonly string dataFolder;
    private const string ProviderName = "massive";
    /// <summary>
    /// Order matters: when several roots hold the file, the earliest root wins.
    /// </summary>
    private static readonly string[] RootFolders = new[] { Resources.Messages.bG(), Resources.Messages.Fy(), Resources.Messages.FX(), Resources.Messages.FY(), Resources.Messages.Fx(), Resources.Messages.FZ(), Resources.Messages.Fz() };

    public MassiveDataLocator(string dataFolder) => this.dataFolder = dataFolder ?? throw new ArgumentNullException(Resources.Messages.Bo());

    public DateTime? GetLastDate(string symbol, MassiveDownloadResolution resolution)
    {
        string resolutionFolder;
        if (!string.IsNullOrWhiteSpace(symbol))
        switch (resolution)
        {
            case MassiveDownloadResolution.Daily: resolutionFolder = Resources.Messages.En(); break;
            case MassiveDownloadResolution.Second: resolutionFolder = Resources.Messages.DT(); break;
            case MassiveDownloadResolution.Tick: resolutionFolder = Resources.Messages.DU(); break;
            case MassiveDownloadResolution.Minute: resolutionFolder = Resources.Messages.Ds(); break;
            // Unlisted resolutions return null instead of throwing.
            default: return null;
        }
        else
            return null;
        // Symbols that differ only in case or surrounding spaces resolve to the same file.
        return FindLastDate(symbol.Trim().ToLowerInvariant(), resolutionFolder);
    }

    private DateTime? FindLastDate(string symbol, string resolutionFolder)
    {
        string[] roots = RootFolders;
        for (int index = 0; index < roots.Length; index++)
        {
            var root = roots[index];
            string filePath = Path.Combine(dataFolder, root, Resources.Messages.bg(), resolutionFolder, symbol + Resources.Messages.bS());
            if (!File.Exists(filePath))
                continue;
            var range = BinaryBarReader.GetDateRange(filePath);
            // An unreadable range doesn't end the search; the next root is tried.
            if (range is null)
                continue;
            var dates = range.Value;
            var nextDay = dates.Item2.AddDays(1);
            // An end at midnight of day D gives D 23:59:59.999. SpecifyKind only relabels the
            // value as UTC and does not convert it.
            return DateTime.SpecifyKind(nextDay.AddMilliseconds(-1), DateTimeKind.Utc);
        }
        return null;
    }
}
