/*
 * Declares the serialized shape of a coverage archive: a version, a SHA-256 string, coverage
 * entries and optional provisional records.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Core;
using Microsoft.Extensions.Logging;

namespace WELVORO.Data.Loading;

public static partial class MarketDataCoverage
{
	private sealed partial record CoverageEntry;

	/// <summary>
	/// When Provisional is null, JSON serialization omits the property entirely.
	/// </summary>
	private sealed record CoverageArchive(
		int Version,
		string ArchiveSha256,
		IReadOnlyList<CoverageEntry> Entries,
		[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		IReadOnlyList<ProvisionalRecord>? Provisional = null);
}
