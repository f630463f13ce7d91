/*
 * Declares private nested records of MassiveDataService that carry archive-load data. These
 * include per-symbol bindings of record counts to source and manifest paths with their hash
 * strings, an overall load result, a request, and a receipt pairing. They hold values only, with
 * no logic.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private sealed partial record SymbolArchiveBinding(
        string Symbol,
        long Records,
        string SourcePath,
        string SourceSha256,
        string ManifestPath,
        string ManifestSha256);

    /// <summary>
    /// Keeps each symbol's binding in Symbols beside the overall Records total and the StartUtc to
    /// EndUtc window.
    /// </summary>
    private sealed record ArchiveLoadResult(
        int Version,
        string CohortSha256,
        DateTime SourceNyDate,
        DateTime StartUtc,
        DateTime EndUtc,
        string ObjectKey,
        long Records,
        IReadOnlyList<SymbolArchiveBinding> Symbols);

    /// <summary>
    /// Scopes lists the ArchiveSegment values tied to Directory and its Manifest.
    /// </summary>
    private sealed record ArchiveRequest(
        string Directory,
        CompactTradeArchive.Manifest Manifest,
        IReadOnlyList<ArchiveSegment> Scopes);

    private sealed partial record ReceiptBinding(
        SymbolArchiveBinding Binding,
        MassiveMarketArchiveReceipt Source,
        long Bytes);
}
