/*
 * Re-checks a stored archive plan against the loader's current selection, cohort and symbols, then
 * replays its retained blocks through a callback. Plan-level checks run first, then source
 * verification and a receipt proof, then per-part, per-block and per-tick checks, and finally
 * per-symbol count reconciliation. Any mismatch throws InvalidDataException, and batches from
 * earlier blocks may already have reached onBatchLoaded by then.
 */
using WELVORO.Core.Models;
using WELVORO.Massive;
using WELVORO.Massive.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace Archive;

internal sealed partial class ArchiveLoader : IAsyncDisposable
{
	private async Task ObserveRetainedBlockAsync(ArchivePlan plan, string expectedFingerprintId, CancellationToken cancellationToken, Action<string, IReadOnlyList<MassiveQuoteTick>> onBatchLoaded)
	{
		// Selections are compared by serialized JSON with the same Options, so equal content
		// passes even when the objects differ.
		if (plan.Version != 1 || JsonSerializer.Serialize(plan.Selection, Options) != JsonSerializer.Serialize(selectionWindows, Options) || plan.CohortFingerprint != CohortFingerprint || plan.Parts.Count != retainedBlocks.Count || plan.SourceFingerprintId != expectedFingerprintId || !plan.Symbols.SequenceEqual(symbols))
		{
			throw new InvalidDataException(Resources.Messages.Pg());
		}
		ValidateSelection(plan);
		Verify(plan.Source, sourceDate);
		// The proof is stored on the caller's plan before the block checks, so it stays set even
		// if a later check throws.
		plan.QuoteProof = await BuildReceiptProofAsync(plan.Source, sourceDate, cancellationToken).ConfigureAwait(false);
		HashSet<(string, DateTime)> seen = new HashSet<(string, DateTime)>();
		foreach (ArchiveBlock part in plan.Parts)
		{
			MassiveQuoteArchive.ArchiveManifest manifest = part.Manifest;
			(string, DateTime) key = (manifest.Symbol, manifest.StartUtc);
			// Because the part count equals the retained count, duplicates are rejected and each
			// key must exist, so the parts map one-to-one onto retained blocks; each manifest must
			// span exactly one day.
			if (!seen.Add(key) || !retainedBlocks.TryGetValue(key, out ArchiveBlock retained) || part.CoverageStartUtc != retained.CoverageStartUtc || part.CoverageEndUtc != retained.CoverageEndUtc || !MassiveQuoteArchive.IsExecutionCoreDescriptor(manifest) || manifest.EligibilityPolicy != Resources.Messages.gW() || manifest.EndUtc != manifest.StartUtc.AddDays(1.0))
			{
				throw new InvalidDataException(Resources.Messages.PH());
			}
			long startNs = MassiveQuoteArchive.ToUnixNanoseconds(part.CoverageStartUtc);
			long endNs = MassiveQuoteArchive.ToUnixNanoseconds(part.CoverageEndUtc);
			// Block ordinals must be contiguous: a first block of 100 records covers 0..99, so the
			// next must start at 100.
			long processedCount = 0L;
			long? previousLastNs = null;
			foreach (MassiveQuoteArchive.ArchiveBlock block in manifest.Blocks)
			{
				// The source ordinal span must match the record count and lie in [0,
				// Source.Records); FirstNs may equal, but not precede, the previous block's
				// LastNs.
				if (block.SourceObjectKey != plan.Source.ObjectKey
					|| !MassiveQuoteArchive.IsArchiveFileName(block.Path)
					|| block.Codec != Resources.Messages.Ph()
					|| block.FirstRecordOrdinal != processedCount
					|| block.LastRecordOrdinal != processedCount + block.Records - 1
					|| block.SourceSha256 != plan.Source.Sha256
					|| !(block.SourceFirstRecordOrdinal >= 0)
					|| block.SourceLastRecordOrdinal >= plan.Source.Records
					|| block.SourceLastRecordOrdinal - block.SourceFirstRecordOrdinal != block.Records - 1
					|| (previousLastNs.HasValue && block.FirstNs < previousLastNs))
				{
					throw new InvalidDataException(Resources.Messages.PI());
				}
				List<MassiveQuoteTick> ticks = await MassiveQuoteArchive.ReadTicksAsync(MassiveQuoteArchive.BuildArchivePath(cohortRoot, manifest.Symbol, manifest.StartUtc), block, manifest.Symbol, cancellationToken).ConfigureAwait(false);
				// Ticks must fall in the half-open coverage range [startNs, endNs).
				if (ticks.Any((MassiveQuoteTick tick) => tick.SipTimestampNanoseconds < startNs || tick.SipTimestampNanoseconds >= endNs))
				{
					throw new InvalidDataException(Resources.Messages.Pi());
				}
				onBatchLoaded?.Invoke(manifest.Symbol, ticks);
				previousLastNs = block.LastNs;
				processedCount += block.Records;
			}
		}
		foreach (string symbol in symbols)
		{
			// An expected count must lie between 0 and the source's count for that symbol, and
			// must equal the summed manifest records of that symbol's parts.
			if (!plan.SelectedExpectedCounts.TryGetValue(symbol, out long expected) || expected < 0L || expected > plan.Source.Symbols.GetValueOrDefault(symbol) || plan.Parts.Where((ArchiveBlock p) => p.Manifest.Symbol == symbol).Sum((ArchiveBlock p) => p.Manifest.Records) != expected)
			{
				throw new InvalidDataException(Resources.Messages.PJ());
			}
		}
	}
}
