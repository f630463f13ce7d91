/*
 * Declares private nested records for archive bookkeeping: a binding that ties a version and
 * source route key to a SHA-256 string, and a rewrite plan that carries that binding with staged
 * file, route, time window and retained coverage.
 */
using System;
using System.Collections.Generic;
using WELVORO.Data.Loading;

    namespace WELVORO.InteractiveBrokers
    {
        public sealed partial class InteractiveBrokersDataService : IDisposable 
    {
        private sealed partial record ContractRouteKey;

        /// <summary>
        /// As a positional record it gets generated equality, so two bindings are equal only when
        /// Version, Source and ArchiveSha256 are all equal.
        /// </summary>
        private sealed record ArchiveBinding(int Version, ContractRouteKey Source, string ArchiveSha256);

        private sealed partial record ArchiveRewritePlan(int Version, string StagedFileName, string? PreviousArchiveSha256, ArchiveBinding Binding, string RouteFileName, InteractiveBrokersMarketDataRoute Route, MarketDataCoverageIdentity CoverageIdentity, DateTime FromUtc, DateTime ToUtc, long ObservationCount, DateTime RecheckAfterUtc, IReadOnlyList<MarketDataCoverageReceipt> RetainedCoverage);
    }
    }
