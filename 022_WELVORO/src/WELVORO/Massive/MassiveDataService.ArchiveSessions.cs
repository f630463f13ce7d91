/*
 * Reads a filtered-archive capacity plan from a local JSON file, records it through the owning
 * service, and sizes the disk space a transfer needs by finding the tightest volume for the
 * schemas to validate. ReadArchiveAsync returns the path, a reason, the estimated payload bytes
 * and the required bytes. JSON, data and IO failures come back as a reason instead of being
 * thrown. The small nested classes each pair one field with a single write, copy, match or
 * serialize step.
 */
using System.Text.Json;
using Archive;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private sealed partial class ArchiveReader
    {
        internal async Task<(string? Path, string Reason, long EstimatedBytes, long RequiredBytes)> ReadArchiveAsync(string localPath, MassiveTradeArchiveTransport transport)
        {
            // An incomplete cohort stops early with no path and zero byte counts. The missing-file
            // case below picks its message by transport.
            if (!Cohort.CompleteMembership)
                return (null, Resources.Messages.rc(), 0, 0);
            if (!File.Exists(localPath))
                return (null, transport == MassiveTradeArchiveTransport.DayScopedRest ? Resources.Messages.rd() : Resources.Messages.rD(), 0, 0);
            // Declared outside the try so the catch can see whether parsing finished: if an IO
            // error happens after the plan was read, the path and estimate are still returned.
            MassiveFilteredArchiveCapacityPlan? plan = null;
            try
            {
                CancellationToken stopToken = VolumeResolverState.Token;
                MassiveDataService owner = VolumeResolverState.Owner;
                byte[] planBytes = await File.ReadAllBytesAsync(localPath, stopToken).ConfigureAwait(false);
                plan = JsonSerializer.Deserialize<MassiveFilteredArchiveCapacityPlan>(planBytes, jsonOptions)
                    ?? throw new InvalidDataException(Resources.Messages.LP());
                // ToUtc.AddTicks(-1) turns the cohort's exclusive end into the last included tick,
                // so an end at midnight passes 23:59:59.9999999 of the day before.
                await owner.WriteCapacityPlanAsync(
                    plan, SourceKey, Tag,
                    Cohort.FromUtc,
                    Cohort.ToUtc.AddTicks(-1),
                    transport, stopToken).ConfigureAwait(false);
                // The measurement runs once and is cached in OptionalOffset, so later calls reuse
                // it.
                OptionalOffset ??= await MeasureSelectedBytesAsync(Tag, stopToken).ConfigureAwait(false);
                long transferSlotBytes = ComputeDiskReserve(plan.RequiredFreeBytes, OptionalOffset.Value, true);
                bool flatFiles = transport == MassiveTradeArchiveTransport.FlatFiles;
                bool parallelTransfer = owner.configuration.FilteredArchiveFastTransfer || owner.configuration.FlatFilesMaxParallelDownloads > 1;
                // A transfer directory is passed only for flat files when fast transfer is on or
                // more than one parallel download is allowed; otherwise it is null.
                string? transferDirectory = flatFiles && parallelTransfer ? owner.FilteredTransferDirectory : null;
                var schemasToValidate = flatFiles
                    ? new[] { Resources.Messages.bk(), Resources.Messages.bI() }
                    : new[] { Resources.Messages.bk() };
                var capacity = owner.FindTightestVolume(
                    Cohort, Tag,
                    schemasToValidate,
                    Cohort.FromUtc,
                    Cohort.ToUtc.AddTicks(-1),
                    transferSlotBytes,
                    transferDirectory,
                    plan.LargestSourceObjectBytes,
                    VolumeResolverState.GetOrOpenVolume);
                // Only flat-file transport stores the available capacity in Offset.
                if (flatFiles)
                    Offset = capacity.Available;
                return (localPath, capacity.Reason, plan.EstimatedPayloadBytes, capacity.Required);
            }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException)
            {
                // An InvalidDataException keeps its own message, which covers a plan that
                // deserialized to null. JSON and IO errors map to fixed messages. Any other
                // exception, cancellation included, propagates.
                string reason = ex is InvalidDataException invalidData
                    ? invalidData.Message
                    : ex is JsonException ? Resources.Messages.rE() : Resources.Messages.re();
                return (plan != null ? localPath : null, reason, plan?.EstimatedPayloadBytes ?? 0, 0);
            }
        }
    }

    private sealed class ByteArrayWriter
    {
        public byte[] Bytes;

        internal Task WriteTo(Stream stream, CancellationToken stopToken)
        {
            return stream.WriteAsync(Bytes, stopToken).AsTask();
        }
    }

    private sealed class GroupCursor
    {
        public IGrouping<string, ProbeRecord> Group;

        internal bool MatchesSymbol(MassiveArchiveSecurityWindow window)
        {
            return window.Symbol == Group.Key;
        }
    }

    private sealed class ArchiveSession
    {
        public string SourcePath;

        internal async Task CopyFileAsync(Stream destination, CancellationToken stopToken)
        {
            // Only the source stream is disposed here; the caller still owns the destination.
            await using FileStream source = OpenReadStream(SourcePath);
            await source.CopyToAsync(destination, stopToken).ConfigureAwait(false);
        }
    }

    private sealed class ReceiptComparer
    {
        public MassiveMarketArchiveReceipt Receipt;

        internal bool MatchesSymbolValue(KeyValuePair<string, long> symbol)
        {
            // A symbol that is missing from the receipt gives false, as does one with a different
            // security id.
            return Receipt.Symbols.TryGetValue(symbol.Key, out long securityId) && securityId == symbol.Value;
        }
    }

    private sealed class ArchiveWriteState
    {
        public MassiveMarketArchiveReceipt Receipt;

        internal Task SerializeReceiptAsync(Stream stream, CancellationToken stopToken)
        {
            return JsonSerializer.SerializeAsync(stream, Receipt, jsonOptions, stopToken);
        }
    }

    private sealed class BufferWriter
    {
        public byte[] Data;

        internal Task WriteTo(Stream stream, CancellationToken stopToken)
        {
            return stream.WriteAsync(Data, stopToken).AsTask();
        }
    }

    private sealed partial class ArchiveIndex
    {
        public (DateTime FromUtc, DateTime ToUtc) Window;
    }
}
