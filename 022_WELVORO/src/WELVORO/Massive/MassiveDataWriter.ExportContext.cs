/*
 * Finishes a massive-file session by checking the active tick file and rewriting it through an
 * atomic writer. CompleteAsync validates the file's physical integrity and native metadata, reads
 * the header range of the output file, and derives a sequence base, price scale and export name
 * into an ExportContext. It then passes the context's WriteTradesAsync to AmmbAtomicFileWriter,
 * which streams the active file's bytes into the destination.
 */
using WELVORO.Data.Loading;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Massive
{
    public sealed partial class MassiveDataWriter
    {
        internal sealed partial class MassiveFileSession : IDisposable
        {
            private sealed partial class ExportContext
            {
                /// <summary>
                /// Assigned right after construction; WriteTradesAsync reads the source path
                /// through it, so it must be set before that callback runs.
                /// </summary>
                public MassiveFileSession Owner = null!;
                public NativeAmmbMetadata Metadata;
                public (long, long, long, PriceScale) Range;
                public long BaseSequence;
                public PriceScale Batch;
                public string FileName = null!;

                public async Task WriteTradesAsync(Stream destination, CancellationToken cancellationToken)
                {
                    // FileShare.Read lets other readers keep the file open during the copy.
                    await using FileStream source = new FileStream(Owner.activePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
                }
            }

            public async Task<bool> CompleteAsync(CancellationToken cancellationToken)
            {
                ExportContext context = new ExportContext();
                context.Owner = this;
                // With no recorded offsets there is nothing to complete, so it returns false
                // before any validation or file work.
                if (offsets.Count == 0)
                {
                    return false;
                }

                if (!AmmbFileIntegrity.ValidatePhysicalIntegrity(activePath, out string? error))
                {
                    throw new InvalidDataException($"{Resources.Messages.rJ()}{activePath}{Resources.Messages.Dq()}{error}{Resources.Messages.X()}");
                }

                context.Metadata = NativeEngine.ProbeAmmbMetadata(activePath, Resources.Messages.Fd());
                // A file passes only if its metadata is valid, its timeframe is daily and, below,
                // its record type is one of the three trade-tick kinds.
                bool invalid = !context.Metadata.IsValid || context.Metadata.TimeframeType != NativeAmmbTimeframeType.Daily;
                if (!invalid)
                {
                    NativeAmmbRecordType recordType = context.Metadata.RecordType;
                    bool supported = recordType == NativeAmmbRecordType.TradeTick
                        || recordType == NativeAmmbRecordType.RichTradeTick
                        || recordType == NativeAmmbRecordType.WideRichTradeTick;
                    invalid = !supported;
                }

                if (invalid)
                {
                    throw new InvalidDataException(string.Concat(Resources.Messages.rj(), activePath, Resources.Messages.rK()));
                }

                // The range is read from outputPath, not activePath; a null result throws with the
                // reported error.
                context.Range = ReadTickFileHeader(outputPath, out string? rangeError)
                    ?? throw new InvalidDataException(string.Concat(Resources.Messages.rk(), rangeError, Resources.Messages.X()));
                // The larger value wins, e.g. a quantity scale of 5 and a range third value of 8
                // give 8.
                context.BaseSequence = Math.Max(ReadQuantityScale(activePath), context.Range.Item3);

                PriceScale scale;
                // Divisors up to and including 10000 get DefaultScale, e.g. 100 on RichTradeTick
                // gives Wide false, while 100000 gets NoScale.
                if (context.Metadata.PriceDivisor <= 10000u)
                {
                    scale = DefaultScale;
                    scale.Wide = context.Metadata.RecordType == NativeAmmbRecordType.WideRichTradeTick;
                }
                else
                {
                    scale = NoScale;
                }

                context.Batch = scale.Combine(context.Range.Item4);
                context.FileName = string.Concat(activePath, Resources.Messages.rL());
                // When the derived name already exists, a new GUID is appended so the logged name
                // differs from it.
                if (File.Exists(context.FileName))
                {
                    context.FileName = string.Concat(context.FileName, Resources.Messages.X(), Guid.NewGuid().ToString(Resources.Messages.gw()));
                }

                await AmmbAtomicFileWriter.WriteAsync(activePath, context.WriteTradesAsync, cancellationToken).ConfigureAwait(false);
                writer.logger?.LogInformation(Resources.Messages.rl(), symbol, context.FileName);
                return true;
            }
        }
    }
}
