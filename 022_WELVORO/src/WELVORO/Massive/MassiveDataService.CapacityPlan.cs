/*
 * Checks a filtered-archive capacity plan against the current cohort, schemas, configuration,
 * trade transport and requested window. It then reads back each pilot receipt the plan names and
 * checks it in turn. Any mismatch throws InvalidDataException. Nothing is returned or written when
 * all checks pass. The pilot loop collects each (dataset, date) pair and the summed selected
 * bytes, which the final checks compare against the plan.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive
{
    public sealed partial class MassiveDataService : IDisposable
    {
        /// <summary>
        /// The method has no side effects here beyond reading the pilot receipts, so a passing call
        /// leaves the plan unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private async Task WriteCapacityPlanAsync(MassiveFilteredArchiveCapacityPlan capacityPlan, string cohortSha256, string receiptDirectory, DateTime fromUtc, DateTime cutoffUtc, MassiveTradeArchiveTransport transport, CancellationToken cancellationToken)
        {
            // The plan's window must cover the request: FromUtc no later than fromUtc and ToUtc
            // strictly after cutoffUtc, both marked Utc so the comparisons are between like
            // instants.
            if (capacityPlan.Version != 2 ||
                capacityPlan.CohortSha256 != cohortSha256 ||
                capacityPlan.TradeSchema != MassiveCaptureProfile.TradeSchema ||
                capacityPlan.QuoteSchema != MassiveCaptureProfile.QuoteSchema ||
                capacityPlan.PilotReceipts is null ||
                capacityPlan.PilotReceipts.Length < 2 ||
                capacityPlan.FromUtc.Kind != DateTimeKind.Utc ||
                capacityPlan.ToUtc.Kind != DateTimeKind.Utc ||
                capacityPlan.FromUtc > fromUtc ||
                capacityPlan.ToUtc <= cutoffUtc ||
                capacityPlan.EstimatedPayloadBytes <= 0 ||
                capacityPlan.LargestSourceObjectBytes <= 0)
                throw new InvalidDataException("The Massive filtered archive capacity plan is not self-consistent.");
            if (capacityPlan.FastCompression != configuration.FilteredArchiveFastCompression)
                throw new InvalidDataException("The Massive filtered archive capacity plan is not self-consistent.");
            // The transport name is compared ignoring case, unlike the receipt transport check
            // inside the loop.
            if (!string.Equals(capacityPlan.TradeArchiveTransport, transport.ToString(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The Massive filtered archive capacity plan is not self-consistent.");

            // Example: 1000 estimated and 200 largest bytes give (1250 + 200) * 1.15 = 1667.5,
            // ceiling 1668, plus FilteredArchiveDiskReserve; the plan may declare more but never
            // less.
            var requiredFreeBytes = decimal.Ceiling((capacityPlan.EstimatedPayloadBytes * 1.25m + capacityPlan.LargestSourceObjectBytes) * 1.15m) + FilteredArchiveDiskReserve;
            if (capacityPlan.RequiredFreeBytes < requiredFreeBytes)
                throw new InvalidDataException("The Massive filtered archive capacity plan is too small for its actual pilot.");

            // Summed with decimal so large byte counts do not overflow.
            decimal selectedPilotBytes = 0;
            var ledger = new HashSet<(string Dataset, DateOnly Date)>();
            foreach (var pilot in capacityPlan.PilotReceipts)
            {
                // A valid hash is 64 characters, each accepted by Uri.IsHexDigit, which takes
                // either letter case.
                if (pilot is null ||
                    pilot.SourceDate == default ||
                    pilot.Dataset != MassiveTradeDataset && pilot.Dataset != MassiveQuoteDataset ||
                    pilot.Sha256 is null ||
                    pilot.Sha256.Length != 64 ||
                    !pilot.Sha256.All(Uri.IsHexDigit))
                    throw new InvalidDataException("The Massive capacity pilot lacks hashed source objects.");
                // Uniqueness is per dataset and date, so one dataset may appear on several dates.
                if (!ledger.Add((pilot.Dataset, pilot.SourceDate)))
                    throw new InvalidDataException("The Massive capacity pilot repeats a dataset.");

                // The receipt text comes from RenderPilotReceiptAsync and is deserialized with the
                // service's shared jsonOptions.
                var source = JsonSerializer.Deserialize<MassiveFilteredSourceReceipt>(await RenderPilotReceiptAsync(receiptDirectory, pilot, cancellationToken).ConfigureAwait(false), jsonOptions);
                // Because && binds tighter than ||, the transport test applies only to trade
                // pilots. DayScopedRest receipts must pass IsFilteredReceipt, while other
                // transports must match the name exactly, case included. The receipt's coverage
                // must overlap the plan window, and its stored size cannot exceed the plan's
                // largest object.
                if (source is null ||
                    source.Version != 1 ||
                    source.CohortSha256 != cohortSha256 ||
                    source.Source is not { } receipt ||
                    pilot.Dataset == MassiveTradeDataset &&
                        (transport != MassiveTradeArchiveTransport.DayScopedRest
                            ? receipt.Transport != transport.ToString()
                            : !IsFilteredReceipt(receipt)) ||
                    receipt.Dataset != pilot.Dataset ||
                    receipt.DayUtc != pilot.SourceDate.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc) ||
                    receipt.CoverageEndUtc <= capacityPlan.FromUtc ||
                    receipt.CoverageStartUtc >= capacityPlan.ToUtc ||
                    receipt.Records <= 0 ||
                    receipt.StoredBytes <= 0 ||
                    receipt.StoredBytes > capacityPlan.LargestSourceObjectBytes ||
                    receipt.GzipValidationPolicy != MassiveGzipValidationPolicy ||
                    source.ManifestHashes is not { Count: > 0 } ||
                    source.SelectedRecords <= 0 ||
                    source.SelectedBytes <= 0)
                    throw new InvalidDataException("The Massive capacity pilot is not a completed v3 source receipt for the characterized cohort.");

                selectedPilotBytes += source.SelectedBytes;
            }

            // The length check above only guarantees two entries, so this demands at least one
            // trade and one quote pilot.
            if (!ledger.Any(entry => entry.Dataset == MassiveTradeDataset) ||
                !ledger.Any(entry => entry.Dataset == MassiveQuoteDataset))
                throw new InvalidDataException("The Massive filtered archive capacity plan omits a pilot source object.");
            // The full-window estimate must be at least the bytes the pilots alone selected.
            if (capacityPlan.EstimatedPayloadBytes < selectedPilotBytes)
                throw new InvalidDataException("The Massive filtered archive capacity pilot exceeds the conservative full-window projection.");
        }
    }
}
