/*
 * Declares the service's private archive-block record, which pairs a block's version, cohort hash,
 * source date, symbol, object key, generation and record count with its list of archive segments.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Core;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private sealed partial record ArchiveSegment;

    /// <summary>
    /// Record equality compares Scopes by list reference, not by its elements, so two blocks
    /// holding equal but separate segment lists are unequal.
    /// </summary>
    private sealed record ArchiveBlock(
        int Version,
        string CohortSha256,
        DateTime SourceNyDate,
        string Symbol,
        string ObjectKey,
        string Generation,
        string SourceOrdinalBasis,
        long Records,
        IReadOnlyList<ArchiveSegment> Scopes);
}
