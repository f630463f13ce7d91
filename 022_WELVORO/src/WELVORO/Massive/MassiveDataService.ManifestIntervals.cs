/*
 * Holds two nested records of MassiveDataService used around archived quote data. ArchiveManifest
 * keeps manifest values in explicit backing fields and clips requested selection windows to the
 * per-symbol scopes it lists, leaving out scopes marked as certified empty. LoadOptions pairs a
 * hash, a path and provider-unavailable intervals with raw bytes. Its FindInterval method reports
 * whether a requested UTC range lies wholly inside one such interval, and throws when an interval
 * covers it only in part.
 */
#region

using System.Buffers;
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

#endregion

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    #region Nested Types

    internal sealed partial record ArchiveManifest
    {
        /// <summary>
        /// Each backing field starts from the same-named positional parameter; the init accessors
        /// below can still replace it, as in a with-expression.
        /// </summary>
        private readonly string transport = Transport;
        private readonly string order = Order;
        private readonly DateTime sourceNyDate = SourceNyDate;
        private readonly string cohortSha256 = CohortSha256;
        private readonly DateTime startUtc = StartUtc;
        private readonly DateTime endUtc = EndUtc;
        private readonly long records = Records;
        private readonly ManifestScope[] scopes = Scopes;

        public string Transport { get => transport; init => transport = value; }
        public string Order { get => order; init => order = value; }
        public DateTime SourceNyDate { get => sourceNyDate; init => sourceNyDate = value; }
        public string CohortSha256 { get => cohortSha256; init => cohortSha256 = value; }
        public DateTime StartUtc { get => startUtc; init => startUtc = value; }
        public DateTime EndUtc { get => endUtc; init => endUtc = value; }
        public long Records { get => records; init => records = value; }
        public ManifestScope[] Scopes { get => scopes; init => scopes = value; }

        /// <summary>
        /// Each matching scope is crossed with every window, and the later start and earlier end
        /// are kept. For example, scope 10:00–12:00 with window 11:00–13:00 gives 11:00–12:00,
        /// while window 08:00–09:00 gives 10:00–09:00 and is dropped by the final filter. Two
        /// matching scopes give one clipped window per scope–window pair.
        /// </summary>
        internal List<MassiveQuoteArchive.SelectionWindow> SelectWindows
        (
            string symbol,
            IReadOnlyList<MassiveQuoteArchive.SelectionWindow> windows
        ) => [.. Scopes.Where (scope => scope.Symbol == symbol && scope.CertifiedEmpty is null).SelectMany (scope => windows.Select (window => new MassiveQuoteArchive.SelectionWindow (window.StartUtc > scope.FromUtc ? window.StartUtc : scope.FromUtc, window.EndUtc < scope.ToUtc ? window.EndUtc : scope.ToUtc))).Where (window => window.StartUtc < window.EndUtc)];

        /// <summary>
        /// Supports positional deconstruction into eleven values, in the order of the out
        /// parameters.
        /// </summary>
        public void Deconstruct
        (
            out int version,
            out string provider,
            out string dataset,
            out string transport,
            out string order,
            out DateTime sourceNyDate,
            out string cohortSha256,
            out DateTime startUtc,
            out DateTime endUtc,
            out long records,
            out ManifestScope[] scopes
        )
        {
            version = Version;
            provider = Provider;
            dataset = Dataset;
            transport = Transport;
            order = Order;
            sourceNyDate = SourceNyDate;
            cohortSha256 = CohortSha256;
            startUtc = StartUtc;
            endUtc = EndUtc;
            records = Records;
            scopes = Scopes;
        }
    }

    internal sealed partial record LoadOptions
    (
        string Sha256,
        string Path,
        IReadOnlyList<MassiveProviderUnavailableInterval> Intervals
    )
    {
        /// <summary>
        /// Defaults to an empty array rather than null.
        /// </summary>
        public byte[] Bytes { get; init; } = [];

        public MassiveProviderUnavailableInterval? FindInterval (string symbol, string? dataset, DateTime fromUtc, DateTime toUtc)
        {
            foreach (var interval in Intervals)
            {
                // Ranges are half-open, so an interval ending exactly at fromUtc does not overlap.
                // Dataset equality means a null dataset matches only intervals with a null
                // dataset.
                if (interval.Symbol != symbol || interval.Dataset != dataset || interval.FromUtc >= toUtc || interval.ToUtc <= fromUtc) continue;

                // Full cover wins: interval 09:00–17:00 returns for a request of 10:00–11:00.
                // Intervals are checked in list order, so a partial overlap met first throws
                // before a later covering interval is reached.
                if (interval.FromUtc <= fromUtc && !(interval.ToUtc < toUtc)) return interval;

                // From here the overlap is partial. The message holds the symbol, the dataset and
                // both ranges.
                var message = new DefaultInterpolatedStringHandler (124, 6);

                message.AppendLiteral (Resources.Messages.jW ());
                message.AppendFormatted (symbol);
                message.AppendLiteral (Resources.Messages.aA ());
                message.AppendFormatted (dataset);
                message.AppendLiteral (Resources.Messages.aA ());
                message.AppendFormatted (interval.FromUtc, Resources.Messages.aP ());
                message.AppendLiteral (Resources.Messages.dJ ());
                message.AppendFormatted (interval.ToUtc, Resources.Messages.aP ());
                message.AppendLiteral (Resources.Messages.aA ());
                message.AppendLiteral (Resources.Messages.jw ());
                message.AppendFormatted (fromUtc, Resources.Messages.aP ());
                message.AppendLiteral (Resources.Messages.jX ());
                message.AppendFormatted (toUtc, Resources.Messages.aP ());
                message.AppendLiteral (Resources.Messages.dJ ());

                throw new InvalidDataException (message.ToStringAndClear ());
            }

            // Null means no interval for this symbol and dataset touches the range.
            return null;
        }
    }

    #endregion
}
