/*
 * Immutable value record that groups a source archive receipt with the manifest and receipt paths,
 * their hash strings, the record count and the stored byte count.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Massive;

namespace Archive;

/// <summary>
/// As a positional record, two instances are equal only when all seven values are equal, including
/// Source.
/// </summary>
internal sealed record ArchivedReceiptRecord(
    MassiveMarketArchiveReceipt Source, string ImmutableManifestPath, string ManifestSha256,
    string ReceiptPath, string ReceiptSha256, long Records, long StoredBytes);
