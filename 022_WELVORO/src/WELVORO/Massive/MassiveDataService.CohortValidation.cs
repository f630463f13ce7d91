/*
 * Checks archive cohort definitions, normalizes historical stock tickers and keeps file paths
 * inside the archive root. ValidateCohort throws InvalidDataException at the first rule a cohort
 * breaks. ResolveSafePath and ToRelativeArchivePath both read the instance field archiveRoot, and
 * ToRelativeArchivePath runs the root check before it builds a relative path. ComputeDiskReserve
 * is a static helper that puts a floor under a byte count.
 */
using WELVORO.Data.Loading;
using IOPath = System.IO.Path;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService:IDisposable
{
    internal static long ComputeDiskReserve(long totalBytes,long usedBytes,bool subtractUsed)
    {
        if(totalBytes<0)throw new ArgumentOutOfRangeException(nameof(totalBytes));if(usedBytes<0)throw new ArgumentOutOfRangeException(nameof(usedBytes));
        // The result is never below FilteredArchiveDiskReserve. For example, total 100, used 30
        // and subtractUsed true gives the larger of the reserve and 70.
        return Math.Max(FilteredArchiveDiskReserve,subtractUsed?totalBytes-usedBytes:totalBytes);
    }
    static void ValidateCohort(MassiveArchiveCohort cohort)
    {
        if(cohort.Version!=1||cohort.FromUtc.Kind!=DateTimeKind.Utc||cohort.ToUtc.Kind!=DateTimeKind.Utc||cohort.FromUtc>=cohort.ToUtc)throw new InvalidDataException();
        int count=cohort.Windows.Length;
        if(count<1||count>10000)throw new InvalidDataException();
        if(string.IsNullOrWhiteSpace(cohort.Name))throw new InvalidDataException();
        // Rejects symbols that differ only by case. With "AB" and "ab", the ordinal distinct count
        // is 2 but the case-insensitive count is 1, so validation fails.
        if(cohort.Windows.Select(static value=>value.Symbol).Distinct(StringComparer.Ordinal).Count()!=cohort.Windows.Select(static value=>value.Symbol).Distinct(StringComparer.OrdinalIgnoreCase).Count())throw new InvalidDataException();
        MassiveArchiveSecurityWindow[] windows=cohort.Windows;
        for(int index=0;index<windows.Length;index++)
        {
            MassiveArchiveSecurityWindow window=windows[index];
            // The return value is discarded, so any exception this call raises for the symbol
            // propagates out of validation.
            CompactTradeArchive.DirectoryFor(Options.OptionHistoricalUnderlyingProvenance.UnavailableSentinel,window.Symbol,new DateOnly(2020,1,1));
            // Normalizing and uppercasing the symbol must give back the same string, so stored
            // symbols must already be in that form.
            if(window.FromUtc.Kind!=DateTimeKind.Utc
               ||window.ToUtc.Kind!=DateTimeKind.Utc
               ||window.FromUtc>=window.ToUtc
               ||window.FromUtc<cohort.FromUtc
               ||window.ToUtc>cohort.ToUtc
               ||WELVORO.Core.LiveBroker.TradingVenueSymbolResolver.NormalizeMassiveSymbol(window.Symbol,"MassiveHistoricalSymbol").ToUpperInvariant()!=window.Symbol
               ||string.IsNullOrWhiteSpace(window.SecurityIdentity))
                throw new InvalidDataException();
            string availability=window.QuoteAvailability;
            if(availability!=Protocol.Massive.QuoteAvailabilityEvidence.Yes&&availability!=Protocol.Massive.QuoteAvailabilityEvidence.No)throw new InvalidDataException();
            // A window marked No must carry a non-blank UnavailableReason.
            if(window.QuoteAvailability!=Protocol.Massive.QuoteAvailabilityEvidence.Yes&&string.IsNullOrWhiteSpace(window.UnavailableReason))throw new InvalidDataException();
        }
        foreach(var group in cohort.Windows.GroupBy(static window=>window.Symbol,StringComparer.Ordinal))
        {
            MassiveArchiveSecurityWindow[] ordered=group.OrderBy(static value=>value.FromUtc).ToArray();
            // Windows for the same symbol, sorted by start, may touch but not overlap. A window
            // ending at 10:00 followed by one starting at 10:00 passes, but a start of 09:59
            // fails.
            if(ordered.Zip(ordered.Skip(1)).Any(static value=>value.First.ToUtc>value.Second.FromUtc))throw new InvalidDataException();
        }
    }
    public static string NormalizeHistoricalStockTicker(string symbol)
    {
        string normalized=WELVORO.Core.LiveBroker.TradingVenueSymbolResolver.NormalizeMassiveSymbol(symbol,"MassiveHistoricalSymbol");
        if(normalized.Length==0
           ||normalized==Protocol.Massive.OptionContractIdentity.MarketRootDocument
           ||normalized==Options.OptionHistoricalUnderlyingProvenance.UnavailableSentinel
           ||normalized.IndexOfAny(IOPath.GetInvalidFileNameChars())>=0
           ||normalized.Contains('/')
           ||normalized.Contains('\\'))
            throw new ArgumentException("MassiveHistoricalSymbol is not native ASCII uppercase.",nameof(symbol));
        return WELVORO.Core.LiveBroker.TradingVenueSymbolResolver.NormalizeMassiveArchiveTicker(normalized);
    }
    string ResolveSafePath(string path)
    {
        string fullPath=IOPath.GetFullPath(path);
        if(this.IsUnderArchiveRoot(fullPath))
        {
            return fullPath;
        }else{
            throw new ArgumentException("Filtered archive relative path escapes the store.");
        }
    }
    bool IsUnderArchiveRoot(string fullPath)
    {
        string candidate=fullPath;ReadOnlySpan<char> root=IOPath.TrimEndingDirectorySeparator(IOPath.GetFullPath(archiveRoot));char separator=IOPath.DirectorySeparatorChar;
        // The separator is appended so a sibling such as "root2/x" does not match "root". The root
        // path itself also fails, because it lacks the trailing separator.
        return candidate.StartsWith(string.Concat(root,[separator]),OperatingSystem.IsWindows()?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal);
    }
    string ToRelativeArchivePath(string path)
    {
        // Backslashes become forward slashes, so the relative path has the same form on every
        // platform.
        return IOPath.GetRelativePath(IOPath.GetFullPath(archiveRoot),ResolveSafePath(path)).Replace('\\','/');
    }
}
