/*
 * Defines two data types for depth replay: a settings object that pairs a market depth replay
 * source with a level count, and an immutable record of end-of-replay diagnostics. The record
 * backs each property with a readonly field that only an init accessor can set. Its parameterless
 * constructor seeds the schema number, the revision tag and empty lists, and object-initializer
 * values then overwrite those defaults. Members marked required must appear in every initializer
 * or the compiler rejects the creation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using WELVORO.Core.Models;

namespace WELVORO.Engine
{
    public sealed class MarketDepthReplayConfig
    {
        public required WELVORO.Data.MarketDepth.IMarketDepthReplaySource Source { get; init; }
        /// <summary>
        /// Defaults to 10 when the initializer omits it; nothing here checks the value, so zero or
        /// negative counts pass through unchanged.
        /// </summary>
        public int Levels { get; init; } = 10;
    }

    /// <summary>
    /// Terminal replay diagnostics. Exit and residual inventory are disjoint: <c>OrderDispositions</c> records
    /// accepted orders, outright positions carry residual inventory, and <c>LegacyForcedClosures</c> is migration-only.
    /// </summary>
    [SuppressMessage("Maintainability", "CA1819:Properties should not return arrays", Justification = "The diagnostic snapshot is immutable and persisted with runtime-defined ordering.")]
    public sealed record TerminalPositionAudit
    {
        /// <summary>
        /// Fields stay readonly so values set during initialization cannot change afterwards,
        /// except through a with-expression that builds a new copy.
        /// </summary>
        private readonly int schemaVersion;
        private readonly string revision;
        private readonly TerminalPositionHandling policy;
        private readonly DateTime requestedStartUtc;
        private readonly DateTime requestedEndUtc;
        private readonly DateTime accountingEndUtc;
        private readonly DateTime callbackUtc;
        private readonly DateTime? lastSourceObservationUtc;
        private readonly DateTime? lastAcceptedQuoteUtc;
        private readonly bool accountingComplete;
        private readonly bool hasUnobservedExposure;
        private readonly int unresolvedFundingEventCount;
        /// <summary>
        /// The compiler-generated record equality compares these list fields by reference, so two
        /// audits holding equal but separate lists are not equal.
        /// </summary>
        private readonly IReadOnlyList<long> cancelledOrderIds;
        private readonly IReadOnlyList<long> unmatchedEndOrderIds;
        private readonly IReadOnlyList<TerminalForcedClosure> legacyForcedClosures;
        private readonly IReadOnlyList<TerminalPositionMark> openPositions;
        private readonly IReadOnlyList<TerminalOrderDisposition> orderDispositions;

        /// <summary>
        /// This runs before any init accessor, so a value given in an initializer overrides the
        /// defaults set here; with-expressions use the record copy constructor instead and keep the
        /// source's values.
        /// </summary>
        public TerminalPositionAudit()
        {
            schemaVersion = 1;
            revision = "R5";
            // Empty arrays keep every list non-null when a creator leaves it unset; the init
            // accessors themselves accept null.
            cancelledOrderIds = Array.Empty<long>();
            unmatchedEndOrderIds = Array.Empty<long>();
            legacyForcedClosures = Array.Empty<TerminalForcedClosure>();
            openPositions = Array.Empty<TerminalPositionMark>();
            orderDispositions = Array.Empty<TerminalOrderDisposition>();
        }

        public int SchemaVersion
        {
            get => schemaVersion;
            init => schemaVersion = value;
        }

        public string Revision
        {
            get => revision;
            init => revision = value;
        }

        /// <summary>
        /// Required, so the compiler rejects any initializer that leaves this out.
        /// </summary>
        public required TerminalPositionHandling Policy
        {
            get => policy;
            init => policy = value;
        }

        public required DateTime RequestedStartUtc
        {
            get => requestedStartUtc;
            init => requestedStartUtc = value;
        }

        public required DateTime RequestedEndUtc
        {
            get => requestedEndUtc;
            init => requestedEndUtc = value;
        }

        public required DateTime AccountingEndUtc
        {
            get => accountingEndUtc;
            init => accountingEndUtc = value;
        }

        public required DateTime CallbackUtc
        {
            get => callbackUtc;
            init => callbackUtc = value;
        }

        /// <summary>
        /// Optional, so this stays null unless the creator sets it.
        /// </summary>
        public DateTime? LastSourceObservationUtc
        {
            get => lastSourceObservationUtc;
            init => lastSourceObservationUtc = value;
        }

        public DateTime? LastAcceptedQuoteUtc
        {
            get => lastAcceptedQuoteUtc;
            init => lastAcceptedQuoteUtc = value;
        }

        public required bool AccountingComplete
        {
            get => accountingComplete;
            init => accountingComplete = value;
        }

        public required bool HasUnobservedExposure
        {
            get => hasUnobservedExposure;
            init => hasUnobservedExposure = value;
        }

        /// <summary>
        /// No range check is made; any int, including negative values, is stored as given.
        /// </summary>
        public required int UnresolvedFundingEventCount
        {
            get => unresolvedFundingEventCount;
            init => unresolvedFundingEventCount = value;
        }

        /// <summary>
        /// The given list is stored by reference, not copied, so later changes the caller makes to
        /// a mutable list show through this property.
        /// </summary>
        public IReadOnlyList<long> CancelledOrderIds
        {
            get => cancelledOrderIds;
            init => cancelledOrderIds = value;
        }

        public IReadOnlyList<long> UnmatchedEndOrderIds
        {
            get => unmatchedEndOrderIds;
            init => unmatchedEndOrderIds = value;
        }

        public IReadOnlyList<TerminalForcedClosure> LegacyForcedClosures
        {
            get => legacyForcedClosures;
            init => legacyForcedClosures = value;
        }

        public IReadOnlyList<TerminalPositionMark> OpenPositions
        {
            get => openPositions;
            init => openPositions = value;
        }

        public IReadOnlyList<TerminalOrderDisposition> OrderDispositions
        {
            get => orderDispositions;
            init => orderDispositions = value;
        }
    }
}
