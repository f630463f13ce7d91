/*
 * Plans and replays recorded order-book snapshots for a continuous futures root by joining the
 * recordings of its individual calendar contracts. Plan reads the sidecar, sorts its source
 * contracts by activation time and derives a price offset and factor per contract from the roll
 * events, working backward from the newest contract. It then plans one file-backed source per
 * contract, limited to where that contract's active window overlaps the requested range. ReadBooks
 * streams the segments in order and rewrites bid and ask prices through each segment's transform.
 * An identity string built during planning, combined with each segment's own hash, gives a cached
 * SHA-256 fingerprint.
 */
using WELVORO.Core.Futures;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using WELVORO.Data.Futures;
using App.Collections;

namespace WELVORO.Data.MarketDepth;

/// <summary>
/// Lazy replay source for a continuous futures stock recorded as distinct monthly
/// contract listings.
///
/// Historical replay reconstructs the requested continuous root by requiring every
/// source file to be declared by the exported continuous-contract sidecar, then
/// applying that same sidecar's price transform to the price-denominated levels.
/// </summary>
public sealed class ContinuousMarketDepthReplaySource : IPlannedMarketDepthReplaySource
{
    private readonly IReadOnlyList<ReplaySegment> m_segments;
    private readonly string m_identity;
    /// <summary>
    /// Null until ComputeSha256 first runs; after that, the stored value is returned unchanged.
    /// </summary>
    private string? m_computedSha256;

    private ContinuousMarketDepthReplaySource(
        string sourceLabel,
        IReadOnlyList<ReplaySegment> segments,
        string identity,
        IReadOnlyList<string> warnings)
    {
        SourceLabel = sourceLabel;
        m_segments = segments;
        m_identity = identity;
        PlanningWarnings = warnings;
        // Coverage from all segments is merged and sorted by start time.
        Coverage = segments
            .SelectMany(d => d.Source.Coverage)
            .OrderBy(d => d.StartUtc)
            .ToList();
        // The guard on Count is needed because Max throws on an empty sequence, which happens when
        // the sidecar is missing or every contract was skipped.
        RecordedLevels = segments.Count == 0 ? 0 : segments.Max(d => d.Source.RecordedLevels);
        // Segments are in activation order, so the first and last non-null timestamps come from
        // the earliest and latest segments that have any data.
        FirstTimestampUtc = segments.Select(d => d.Source.FirstTimestampUtc).FirstOrDefault(d => d is not null);
        LastTimestampUtc = segments.Select(d => d.Source.LastTimestampUtc).LastOrDefault(d => d is not null);
    }

    public string SourceLabel { get; }

    public int RecordedLevels { get; }

    public IReadOnlyList<MarketDepthCoverageSegment> Coverage { get; }

    public IReadOnlyList<string> PlanningWarnings { get; }

    /// <summary>
    /// FileCount and ByteCount are summed again on every access.
    /// </summary>
    public int FileCount => m_segments.Sum(d => d.Source.FileCount);

    public long ByteCount => m_segments.Sum(d => d.Source.ByteCount);

    public DateTime? FirstTimestampUtc { get; }

    public DateTime? LastTimestampUtc { get; }

    /// <summary>
    /// Only contracts that produced a segment are listed; contracts skipped during planning are
    /// absent.
    /// </summary>
    public IReadOnlyList<string> Contracts => m_segments.Select(d => d.Contract).ToList();

    public static ContinuousMarketDepthReplaySource Plan(
        string dataFolder,
        Symbol continuousSymbol,
        decimal? tickSize,
        string sourceLabel,
        DateTime fromUtc,
        DateTime toUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        ArgumentNullException.ThrowIfNull(continuousSymbol);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceLabel);

        var ticker = continuousSymbol.Ticker.ToUpperInvariant();
        if (!FuturesSymbology.IsContinuousSymbol(continuousSymbol.Ticker))
            throw new ArgumentException($"Recorded market-depth replay currently supports continuous futures roots only. '{continuousSymbol.Ticker}' is not a continuous contract.", nameof(continuousSymbol));
        if (toUtc < fromUtc)
            throw new ArgumentException("The replay end must not be earlier than the replay start.", nameof(toUtc));

        // Drops the last two characters, so a ticker "ESCC" gives the spec "ES" used to locate the
        // sidecar.
        var spec = ticker[..^"CC".Length];
        var assetDirectory = MarketDepthRecordingPaths.GetAssetFolder(continuousSymbol.AssetClass);
        var market = continuousSymbol.Market.ToString().ToLowerInvariant();
        var build = FuturesContinuousContractService.ReadSidecarFile(
            FuturesContinuousContractService.GetSidecarPath(dataFolder, market, spec));
        // Without a sidecar the method returns an empty source with a single warning instead of
        // throwing. The "missing-sidecar" identity keeps its hash distinct from any planned
        // source.
        if (build is null)
        {
            return new ContinuousMarketDepthReplaySource(
                sourceLabel,
                Array.Empty<ReplaySegment>(),
                "continuous|" + sourceLabel + "\nmissing-sidecar",
                new SingleItemList<string>(
                    $"Recorded market data contains the continuous root '{ticker}', but no corresponding {ticker}.ccc sidecar was found in market '{market}'. " +
                    "Export the sidecar generated with the recording so WELVORO can map each calendar contract onto the selected adjustment."));
        }

        // Transforms pairs index i with i + 1 as one roll, so this ordering must match the order
        // of the roll chain.
        var orderedContracts = build.SourceContracts.OrderBy(d => d.ActiveFromUtc).ToList();
        var (offsets, factors) = Transforms(build, orderedContracts);
        var fileStart = MarketDepthRecordingFormat.ToUnixMilliseconds(fromUtc);
        var fileEnd = MarketDepthRecordingFormat.ToUnixMilliseconds(toUtc);
        var segments = new List<ReplaySegment>();
        var warnings = new List<string>();
        // The identity records the label, adjustment and tick size ("null" when absent), so
        // changing any of these changes ComputeSha256.
        var identity = new StringBuilder()
            .Append("continuous|").Append(sourceLabel).Append('\n')
            .Append(build.Adjustment.ToString()).Append('\n')
            .Append(tickSize?.ToString(CultureInfo.InvariantCulture) ?? "null").Append('\n');

        for (var i = 0; i < orderedContracts.Count; i++)
        {
            var source = orderedContracts[i];
            var activeStart = MarketDepthRecordingFormat.ToUnixMilliseconds(source.ActiveFromUtc);
            // ActiveUntilUtc is exclusive, so one millisecond is taken off to get an inclusive
            // end. An end of 12:00:00.000 gives 11:59:59.999 as the last readable instant, and an
            // open-ended contract reads to long.MaxValue.
            var activeEnd = source.ActiveUntilUtc is null ? long.MaxValue : MarketDepthRecordingFormat.ToUnixMilliseconds(source.ActiveUntilUtc.Value) - 1;

            // The read window is the overlap of the requested range and the active window. A
            // contract that expired before fromUtc gives readEnd < readStart and is skipped.
            var readStart = Math.Max(fileStart, activeStart);
            var readEnd = Math.Min(fileEnd, activeEnd);
            if (readEnd < readStart)
                continue;

            var files = FileMarketDepthReplaySource.Plan(
                MarketDepthRecordingPaths.GetSymbolDirectory(dataFolder, assetDirectory, market, source.Symbol),
                $"{sourceLabel} / {source.Symbol}",
                MarketDepthRecordingFormat.FromUnixMilliseconds(readStart),
                MarketDepthRecordingFormat.FromUnixMilliseconds(readEnd));
            // A contract with no recorded coverage is skipped with a warning. The index i still
            // selects its offsets and factors, so later contracts keep the right transform.
            if (files.Coverage.Count == 0)
            {
                warnings.Add($"Continuous source '{source.Symbol}' of '{ticker}' has no recorded market depth between {FormatUnixMillisecondsUtc(readStart)} and {FormatUnixMillisecondsUtc(readEnd)}; it was skipped.");
                continue;
            }

            var transform = new SegmentTransform(
                build.Adjustment,
                offsets[i],
                factors[i],
                tickSize,
                source.Symbol);
            segments.Add(new ReplaySegment(source.Symbol, files, transform));
            warnings.AddRange(files.PlanningWarnings);
            // Adding 1 back restores the exclusive end, so the identity stores the sidecar's
            // boundaries.
            identity
                .Append(source.Symbol).Append('|')
                .Append(activeStart.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(source.ActiveUntilUtc is null ? "null" : (activeEnd + 1).ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(offsets[i].ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(factors[i].ToString(CultureInfo.InvariantCulture)).Append('\n');
        }

        return new ContinuousMarketDepthReplaySource(
            sourceLabel,
            segments,
            identity.ToString(),
            warnings);
    }

    /// <summary>
    /// maxLevels is validated here rather than inside the iterator. Otherwise the exception would
    /// only surface when the caller starts enumerating.
    /// </summary>
    public IEnumerable<DepthSnapshot> ReadBooks(DateTime fromUtc, DateTime toUtc, int maxLevels)
    {
        if (maxLevels < 1 || maxLevels > 100)
            throw new ArgumentOutOfRangeException(nameof(maxLevels), maxLevels, "The number of levels must be between 1 and 100.");
        return Enumerate(fromUtc, toUtc, maxLevels);
    }

    private IEnumerable<DepthSnapshot> Enumerate(DateTime fromUtc, DateTime toUtc, int maxLevels)
    {
        foreach (var segment in m_segments)
        {
            // Every segment gets the caller's full range; snapshots are yielded segment by segment
            // in activation order.
            foreach (var snapshot in segment.Source.ReadBooks(fromUtc, toUtc, maxLevels))
                yield return segment.Transform.ApplyTo(snapshot);
        }
    }

    /// <summary>
    /// The hash covers the planning identity plus each segment's contract and file hash, so a
    /// change to any underlying file changes the result.
    /// </summary>
    public string ComputeSha256()
    {
        if (m_computedSha256 is not null) return m_computedSha256;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Encoding.UTF8.GetBytes(m_identity));
        foreach (var source in m_segments)
            hash.AppendData(Encoding.UTF8.GetBytes($"{source.Contract} / {source.Source.ComputeSha256()}\n"));
        return m_computedSha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// The newest contract keeps raw prices (offset 0, factor 1). Each earlier contract adds its
    /// roll's price gap to the next contract's offset. With rolls A→B at 100→102 and B→C at
    /// 200→205, the offsets are C=0, B=5, A=7. Under proportional adjustment the factors are
    /// B=1.025 and A=1.025×1.02=1.0455.
    /// </summary>
    private static (decimal[] Offsets, decimal[] Factors) Transforms(
        FuturesContinuousBuildResult build,
        IReadOnlyList<FuturesContinuousSourceContract> contracts)
    {
        var offsets = new decimal[contracts.Count];
        var factors = new decimal[contracts.Count];
        if (contracts.Count != 0)
        {
            offsets[^1] = 0m;
            factors[^1] = 1m;
        }
        for (var i = contracts.Count - 2; i >= 0; i--)
        {
            var roll = build.Rolls.FirstOrDefault(d =>
                string.Equals(d.FromSymbol, contracts[i].Symbol, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(d.ToSymbol, contracts[i + 1].Symbol, StringComparison.OrdinalIgnoreCase));
            // Every adjacent pair needs a matching roll event, compared case-insensitively. A gap
            // in the chain would leave earlier contracts without a transform, so it throws.
            if (roll is null)
                throw new InvalidDataException($"Continuous symbol '{build.Symbol}' has no roll event from '{contracts[i].Symbol}' to '{contracts[i + 1].Symbol}'.");
            // Prices must be positive because FromPrice is a divisor and the ratio must stay
            // positive.
            if (roll.FromPrice <= 0m || roll.ToPrice <= 0m)
                throw new InvalidDataException($"Continuous symbol '{build.Symbol}' roll from '{contracts[i].Symbol}' to '{contracts[i + 1].Symbol}' has non-positive prices.");
            offsets[i] = offsets[i + 1] + (roll.ToPrice - roll.FromPrice);
            factors[i] = build.Adjustment == ContinuousContractAdjustment.ProportionalBackAdjusted
                ? factors[i + 1] * (roll.ToPrice / roll.FromPrice)
                : 1m;
        }
        return (offsets, factors);
    }

    private sealed record ReplaySegment(string Contract, FileMarketDepthReplaySource Source, SegmentTransform Transform);

    private sealed class SegmentTransform
    {
        private readonly ContinuousContractAdjustment m_adjustment;
        private readonly bool m_passthrough;
        private readonly decimal m_offset;
        private readonly decimal m_factor;
        private readonly decimal? m_tickSize;
        private readonly string m_contract;

        public SegmentTransform(
            ContinuousContractAdjustment adjustment,
            decimal offset,
            decimal factor,
            decimal? tickSize,
            string contract)
        {
            m_adjustment = adjustment;
            m_offset = offset;
            m_factor = factor;
            m_tickSize = tickSize;
            m_contract = contract;
            // When the adjustment leaves prices unchanged, ApplyTo returns the input snapshot
            // itself without building new level lists.
            m_passthrough = (m_adjustment == ContinuousContractAdjustment.Unadjusted) ||
                            (m_adjustment == ContinuousContractAdjustment.BackAdjusted && m_offset == 0m) ||
                            (m_adjustment == ContinuousContractAdjustment.ProportionalBackAdjusted && m_factor == 1m);
        }

        public DepthSnapshot ApplyTo(DepthSnapshot snapshot)
        {
            if (m_passthrough) return snapshot;
            // The with expression copies the snapshot and replaces only the bid and ask levels.
            return snapshot with
            {
                Bids = Transform(snapshot.Bids),
                Asks = Transform(snapshot.Asks)
            };
        }

        private IReadOnlyList<DepthLevel> Transform(IReadOnlyList<DepthLevel> source)
        {
            var output = new List<DepthLevel>(source.Count);
            foreach (var level in source)
            {
                // Adding an offset keeps distinct prices distinct. Collisions come from tick or
                // 9-decimal rounding in proportional mode.
                var price = Transform(level.Price);
                // The transformed sequence is still in the same price order, so
                // adjacent levels that land on the same price are aggregated.
                if (output.Count > 0 && output[^1].Price == price)
                    output[^1] = output[^1] with
                    {
                        Size = output[^1].Size + level.Size,
                        OrderCount = output[^1].OrderCount + level.OrderCount
                    };
                else
                    output.Add(level with { Price = price });
            }
            return output;
        }

        private decimal Transform(decimal price)
        {
            // Non-proportional modes add the offset. A result at or below zero throws; for
            // example, raw price 3 with offset -5 gives -2.
            if (m_adjustment != ContinuousContractAdjustment.ProportionalBackAdjusted)
            {
                var value = price + m_offset;
                if (value <= 0m)
                    throw new InvalidDataException(string.Create(CultureInfo.InvariantCulture,
                        $"Continuous source '{m_contract}' produced a non-positive adjusted price from raw price {price} using offset {m_offset}: {value}."));
                return value;
            }

            // With a positive tick size, the scaled price snaps to the nearest tick and never goes
            // below one tick. For example, 100 × 1.0455 = 104.55, and with tick 0.25 that is 418.2
            // ticks, which rounds to 418, giving 104.50.
            var scaled = price * m_factor;
            if (m_tickSize is decimal tickSize && tickSize > 0m)
                return Math.Max(tickSize, Math.Round(scaled / tickSize, MidpointRounding.AwayFromZero) * tickSize);
            // Without a usable tick size, the price is rounded to 9 decimal places.
            return Math.Round(scaled, 9, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// Produces timestamps such as 2024-01-02T03:04:05.678Z for the skip warnings.
    /// </summary>
    private static string FormatUnixMillisecondsUtc(long unixMilliseconds) =>
        MarketDepthRecordingFormat.FromUnixMilliseconds(unixMilliseconds).ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture) + "Z";
}
