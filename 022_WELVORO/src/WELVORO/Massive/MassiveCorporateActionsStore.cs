using System.Text.Json;
using WELVORO.Core.MarketData;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

/// <summary>
/// Keeps one corporate-action snapshot (splits and dividends) per ticker under the data folder,
/// and answers which exchange dates a snapshot covers.
/// </summary>
public sealed class MassiveCorporateActionsStore
{
    /// <summary>Coverage from this date marks a kind whose whole provider history is held.</summary>
    public static readonly DateOnly SplitEpoch = new(1970, 1, 1);

    /// <summary>Coverage from this date marks a kind whose whole provider history is held.</summary>
    public static readonly DateOnly DividendEpoch = new(1970, 1, 1);

    /// <summary>How far back a refresh is trusted to reach without consulting the full history.</summary>
    private const int LookbackYears = 1;

    private static readonly TimeZoneInfo MarketZone = TimeZoneInfo.FindSystemTimeZoneById(
        OperatingSystem.IsWindows() ? "Eastern Standard Time" : MassiveMarketCalendarBuilder.MarketTimeZoneId);

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string directory;

    public MassiveCorporateActionsStore(string dataFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        directory = Path.Combine(dataFolder, "massive", "corporate-actions");
    }

    /// <summary>A snapshot pinned for the length of a run, with the SHA-256 of its stored bytes.</summary>
    public sealed record PinnedSnapshot(string Ticker, MassiveCorporateActionsSnapshot Snapshot, string Sha256);

    public string GetPath(string ticker)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ticker);
        return Path.Combine(directory, ticker.Trim().ToUpperInvariant() + ".json");
    }

    /// <summary>The stored snapshot, or null when the ticker has none.</summary>
    public MassiveCorporateActionsSnapshot? Load(string ticker)
    {
        var path = GetPath(ticker);
        if (!File.Exists(path))
            return null;
        return JsonSerializer.Deserialize<MassiveCorporateActionsSnapshot>(File.ReadAllBytes(path), JsonOptions)
            ?? throw new InvalidDataException($"Massive corporate-action snapshot {path} is empty.");
    }

    public Task SaveAsync(MassiveCorporateActionsSnapshot snapshot, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return WriteAsync(GetPath(snapshot.Ticker), snapshot, cancellationToken);
    }

    /// <summary>Keeps a copy of a snapshot beside the current one, named by its download time.</summary>
    public Task SaveDatedAsync(string ticker, MassiveCorporateActionsSnapshot snapshot, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var path = GetPath(ticker);
        return WriteAsync(
            Path.ChangeExtension(path, snapshot.DownloadedAtUtc.ToString("yyyyMMdd'T'HHmmss'Z'") + ".json"),
            snapshot,
            cancellationToken);
    }

    /// <summary>Writes beside the target and moves over it, so readers never see half a snapshot.</summary>
    private static async Task WriteAsync(string path, MassiveCorporateActionsSnapshot snapshot, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(snapshot, JsonOptions), cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// True when the stored snapshot covers the exchange dates from <paramref name="coveredFrom"/> and
    /// was observed no earlier than <paramref name="asOfUtc"/>, or else <paramref name="coveredTo"/>,
    /// for every kind the mode (or a cutoff, which needs both) includes.
    /// </summary>
    public bool CoversRange(string ticker, DateOnly coveredFrom, DateTime coveredTo, string adjustmentMode, DateTime? asOfUtc)
    {
        MassiveCorporateActionsSnapshot? snapshot;
        try
        {
            snapshot = Load(ticker);
        }
        catch (JsonException)
        {
            return false;
        }

        return snapshot is not null && Covers(snapshot, coveredFrom, coveredTo, adjustmentMode, asOfUtc);
    }

    /// <summary>
    /// Checks that a freshly fetched snapshot covers the request; throws InvalidDataException
    /// otherwise.
    /// </summary>
    public static void ApplyRequiredAdjustments(
        MassiveCorporateActionsSnapshot snapshot,
        string ticker,
        DateOnly coveredFrom,
        DateTime coveredTo,
        string adjustmentMode,
        DateTime? asOfUtc)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!Covers(snapshot, coveredFrom, coveredTo, adjustmentMode, asOfUtc))
            throw new InvalidDataException(
                $"Massive corporate-action snapshot {ticker} does not cover {coveredFrom:yyyy-MM-dd} to {coveredTo:yyyy-MM-dd} in mode '{adjustmentMode}'.");
    }

    private static bool Covers(MassiveCorporateActionsSnapshot snapshot, DateOnly coveredFrom, DateTime coveredTo, string adjustmentMode, DateTime? asOfUtc)
    {
        var requiredThrough = asOfUtc ?? coveredTo;
        foreach (var forSplits in new[] { true, false })
        {
            var included = asOfUtc.HasValue || (forSplits
                ? HistoricalDataAdjustmentModeIds.IncludesSplit(adjustmentMode)
                : HistoricalDataAdjustmentModeIds.IncludesDividend(adjustmentMode));
            if (!included)
                continue;
            var from = forSplits ? snapshot.SplitsCoveredFrom : snapshot.DividendsCoveredFrom;
            var observedAt = snapshot.ResolveObservedAtUtc(forSplits);
            if (from is null || from > coveredFrom || observedAt is null || observedAt < requiredThrough)
                return false;
        }

        return true;
    }

    /// <summary>The New York exchange date of a UTC instant.</summary>
    public static DateOnly TradingDate(DateTime utc) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(
            utc.Kind == DateTimeKind.Utc ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc), MarketZone));

    public static DateOnly GetLookbackStart(DateOnly today) => today.AddYears(-LookbackYears);

    /// <summary>The first exchange date a snapshot covers for one kind.</summary>
    public static DateOnly GetCoveredFrom(MassiveCorporateActionsSnapshot snapshot, bool forSplits) =>
        (forSplits ? snapshot.SplitsCoveredFrom : snapshot.DividendsCoveredFrom)
        ?? throw new InvalidDataException(
            $"Massive corporate-action snapshot '{snapshot.Ticker}' does not record where its {(forSplits ? "splits" : "dividends")} coverage starts.");

    /// <summary>The UTC instant through which a snapshot has observed one kind.</summary>
    public static DateTime GetCoveredThrough(MassiveCorporateActionsSnapshot snapshot, bool forSplits) =>
        snapshot.ResolveObservedAtUtc(forSplits)
        ?? throw new InvalidDataException(
            $"Massive corporate-action snapshot '{snapshot.Ticker}' does not record when its {(forSplits ? "splits" : "dividends")} were observed.");

    /// <summary>
    /// The UTC instant through which every kind the mode includes (both kinds when
    /// <paramref name="includeAll"/> is set) has been observed; the download time when none is.
    /// </summary>
    public static DateTime ComputeObservedThrough(MassiveCorporateActionsSnapshot snapshot, string ticker, string adjustmentMode, bool includeAll)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!string.Equals(snapshot.Ticker, ticker, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Massive corporate-action snapshot '{snapshot.Ticker}' does not belong to '{ticker}'.");
        DateTime? through = null;
        if (includeAll || HistoricalDataAdjustmentModeIds.IncludesSplit(adjustmentMode))
            through = GetCoveredThrough(snapshot, true);
        if (includeAll || HistoricalDataAdjustmentModeIds.IncludesDividend(adjustmentMode))
        {
            var dividends = GetCoveredThrough(snapshot, false);
            through = through is { } splits && splits < dividends ? splits : dividends;
        }

        return through ?? snapshot.DownloadedAtUtc;
    }
}
