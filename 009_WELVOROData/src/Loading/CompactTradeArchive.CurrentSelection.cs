/*
 * Declares the data shapes for a chosen set of archive partitions. A public selection pairs a
 * pointer hash string with its partitions. Private entry and envelope records hold a version
 * number and, per partition, a generation, a hash string and selection windows. A pinned selection
 * keeps the private state listed at the end.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Core;
using WELVORO.Engine;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    public sealed partial record CurrentPartition
    {
        /// <summary>
        /// Starts as an empty array, so an instance built without setting the property exposes an
        /// empty list rather than null.
        /// </summary>
        private IReadOnlyList<CertificationFile> certificationFiles = Array.Empty<CertificationFile>();

        public IReadOnlyList<CertificationFile> LegacyCertificationFiles
        {
            get => certificationFiles;
            init => certificationFiles = value;
        }
    }

    /// <summary>
    /// Record equality here compares the list by reference, not by its contents.
    /// </summary>
    public sealed record CurrentSelection(
        string PointerSha256,
        IReadOnlyList<CurrentPartition> Partitions);

    private sealed record PartitionEntry(
        string Generation,
        string Sha256,
        List<SelectionWindow> Windows);

    private sealed record ArchiveEnvelope(
        int Version,
        List<PartitionEntry> Partitions);

    public sealed partial class PinnedSelection
    {
        private readonly IReadOnlyList<(string Generation, Manifest Manifest)> partitions;
        private readonly IReadOnlyDictionary<string, IReadOnlyList<UnavailableTradeRange>> unavailableRanges;
        private readonly DateTime? endExclusiveUtc;
        private readonly long fileLength;
        private readonly DateTime createdAt;
        private readonly string selectionKey;
        private readonly string nativeFilePath;
        /// <summary>
        /// Either bound may be null when that end of the range is absent.
        /// </summary>
        private readonly (DateTime? Start, DateTime? EndExclusive) availableRange;
        private readonly IReadOnlyList<LedgerFingerprint> fingerprints;
    }
}
