/*
 * Holds per-day download state: the selected day, a filter on security windows, and an export
 * context that keeps an anchor date, fingerprint, source key, owner, payload and receipt filter,
 * and derives dates from the anchor, flags receipts whose selection fingerprint differs, and
 * writes the payload as JSON with the service's shared options.
 */
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private sealed partial class DayDownloadContext
    {
        public DateTime SelectedDay;
        public DayExportContext exportContext;
        public Func<MassiveArchiveSecurityWindow, bool> windowFilter;
    }

    private sealed class DayExportContext
    {
        public DateTime anchorDate;
        public string fingerprint;
        public string sourceKey;
        public MassiveDataService owner;
        public object payload;
        public Func<MassiveQuoteArchive.SourceReceipt, bool> receiptFilter;

        /// <summary>
        /// An anchor at 15:00 with offset -1 gives midnight of the previous day.
        /// </summary>
        internal DateTime GetDateAtOffset(int offset)
        {
            // The time of day on the anchor is dropped before the offset is added.
            return anchorDate.Date.AddDays(offset);
        }

        internal bool IsFingerprintChanged(MassiveQuoteArchive.SourceReceipt receipt)
        {
            // This is an ordinal string comparison, so a receipt whose fingerprint differs only in
            // case counts as changed.
            return receipt.SelectionFingerprint != fingerprint;
        }

        internal Task SerializeToStreamAsync(Stream stream, CancellationToken cancellationToken)
        {
            return JsonSerializer.SerializeAsync(stream, payload, MassiveDataService.jsonOptions, cancellationToken);
        }
    }
}
