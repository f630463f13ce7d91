/*
 * Merges two selection summaries into one that covers the records of both.
 */
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    public readonly partial record struct SelectionStatistics
    {
        public SelectionStatistics Combine(SelectionStatistics next)
        {
            // An empty side adds nothing, so the other is returned as it is, and the timestamps
            // are read only when both sides hold records.
            if (next.Records == 0) return this;
            if (Records == 0) return next;
            // Overflowing sums throw OverflowException; the time span widens, e.g. 5–9 combined
            // with 3–7 gives 3–9.
            return new(checked(Records + next.Records),
                checked(AdministrativeZeroSizeRecords + next.AdministrativeZeroSizeRecords),
                Math.Min(FirstNs!.Value, next.FirstNs!.Value),
                Math.Max(LastNs!.Value, next.LastNs!.Value));
        }
    }
}
