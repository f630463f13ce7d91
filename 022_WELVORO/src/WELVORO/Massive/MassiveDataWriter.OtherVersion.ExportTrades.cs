using WELVORO.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Data.Loading;

namespace WELVORO.Massive;

public sealed partial class MassiveDataWriter
{
    internal sealed partial class MassiveFileSession : IDisposable
    {
		private sealed partial class ExportContext
		{
			/// <summary>
			/// Writes the existing ticks to the stream, replacing the ticks inside each stored range
			/// with the new ticks of that range, patches the record count in the header and
			/// then stores the file atomically.
			/// </summary>
			private async Task WriteTradesAsync(Stream output, CancellationToken ct) {
				BatchState state = default;
				state.Writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true);

				try {
					// The record count starts at 0 and is patched below once every tick has been
					// appended.
					MassiveDataWriter.WriteHeader(state.Writer, 0u, "UTC"u8.ToArray(), BaseSequence, Batch);
					state.Position = 0u;

					await using (IAsyncEnumerator<Tick> existingTicks = Owner.ReadTicks(Owner.activePath, (long)Metadata.RecordCount, ct).GetAsyncEnumerator()) {
						await using (IAsyncEnumerator<Tick> newTicks = Owner.ReadTicks(Owner.outputPath, Range.Item1, ct).GetAsyncEnumerator()) {
							bool hasExisting = await existingTicks.MoveNextAsync().ConfigureAwait(false);
							bool hasNew = await newTicks.MoveNextAsync().ConfigureAwait(false);

							// Both tick streams and the ranges must be in ascending time order,
							// with ranges not overlapping, because each stream is read once,
							// forward only.
							foreach ((long rangeStart, long rangeEnd) in Owner.offsets) {
								// Keep the existing ticks before the range
								while (hasExisting && MassiveDataWriter.ToTimeKey(existingTicks.Current.Timestamp) < rangeStart) {
									AppendTrade(existingTicks.Current, ref state);
									hasExisting = await existingTicks.MoveNextAsync().ConfigureAwait(false);
								}

								// Skip the existing ticks inside the range
								while (hasExisting && MassiveDataWriter.ToTimeKey(existingTicks.Current.Timestamp) <= rangeEnd) {
									hasExisting = await existingTicks.MoveNextAsync().ConfigureAwait(false);
								}

								// Write the new ticks of the range
								while (hasNew && MassiveDataWriter.ToTimeKey(newTicks.Current.Timestamp) <= rangeEnd) {
									AppendTrade(newTicks.Current, ref state);
									hasNew = await newTicks.MoveNextAsync().ConfigureAwait(false);
								}
							}

							while (hasExisting) {
								AppendTrade(existingTicks.Current, ref state);
								hasExisting = await existingTicks.MoveNextAsync().ConfigureAwait(false);
							}

							// A new tick left here lies after the last range end and would
							// otherwise be lost.
							if (hasNew) {
								throw new InvalidDataException(Resources.Messages.rR());
							}
						}
					}

					// Patch the record count in the header
					state.Writer.Seek(6, SeekOrigin.Begin);
					// Position is a uint, so this overwrites the four count bytes starting at
					// offset 6.
					state.Writer.Write(state.Position);
					state.Writer.Flush();

					await AmmbAtomicFileWriter.WriteAsync(FileName, WriteDelegate ??= FinishAsync, ct).ConfigureAwait(false);
				}
				finally {
					// leaveOpen keeps output usable after the writer is disposed.
					state.Writer?.Dispose();
				}
			}
		}
	}
}
