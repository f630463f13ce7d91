/*
 * Declares nested record types for MassiveDataService: a private ArchiveSummary, and internal
 * manifest records in which ArchiveManifest holds run-wide fields and an array of ManifestScope
 * entries; ArchivePage is only declared as a partial class here.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using WELVORO.Core;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private sealed partial class ArchivePage;
    /// <summary>
    /// Pairs one SymbolScope with its record and condition totals and its list of pages.
    /// </summary>
    private sealed record ArchiveSummary(
        SymbolScope Scope,
        long Records,
        long ConditionsChecked,
        List<ArchivePage> Pages);
    /// <summary>
    /// One symbol's UTC time window within an ArchiveManifest; CertifiedEmpty, MissingConditions
    /// and ConditionsChecked are nullable, so an entry can have no value for them, unlike the
    /// non-nullable Records count.
    /// </summary>
    internal sealed record ManifestScope(
        string Symbol, DateTime FromUtc, DateTime ToUtc,
        string SecurityIdentity, long Records,
        bool? CertifiedEmpty,
        string ProviderUnavailableLedgerSha256,
        string Reason,
        long? MissingConditions, long? ConditionsChecked,
        string ConditionPolicy);
    internal sealed partial record ArchiveManifest(
        int Version,
        string Provider,
        string Dataset,
        string Transport,
        string Order,
        DateTime SourceNyDate,
        string CohortSha256,
        DateTime StartUtc,
        DateTime EndUtc,
        long Records,
        ManifestScope[] Scopes);
}
