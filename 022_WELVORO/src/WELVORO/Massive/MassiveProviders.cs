/*
 * Defines immutable records that hold storage-size estimates for each dataset and for the whole
 * archive, with nullable projected values.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Core;

namespace WELVORO.Massive;

/// <summary>
/// Size figures for one dataset; the projected and per-record values are nullable, so they can be
/// absent.
/// </summary>
public sealed record MassiveArchiveDatasetEstimate(
	string Dataset,
	long CompressedSourceBytes,
	long? ProjectedPersistedBytes,
	decimal? PilotPersistedBytesPerRecord,
	bool IsWholeMarketSample
);

/// <summary>
/// Totals across all datasets; IsBulkIngestionApproved always returns false, even when FitsScenario
/// is true.
/// </summary>
public sealed record MassiveArchiveCapacityEstimate(
	IReadOnlyList<MassiveArchiveDatasetEstimate> Datasets,
	long TotalCompressedSourceBytes,
	long RetainedSourceBytes,
	long? ProjectedPersistedBytes,
	long ScratchReserveBytes,
	long? RequiredBytesWithReserve,
	long AvailableBytes,
	bool? FitsScenario,
	IReadOnlyList<string> MissingPilotDatasets,
	bool HasOnlyWholeMarketSamples
)
{
	/// <summary>Projected sizes intentionally do not authorize bulk ingestion.</summary>
	public bool IsBulkIngestionApproved => false;
}
