/*
 * Checks the completion fields of one ticker's JSON response and tracks whether coverage for that
 * ticker may be recorded. ReadCompletionProof throws InvalidDataException when a field that is
 * present contradicts the caller's ticker or result count. Otherwise it folds whether every proof
 * field was present and valid into a flag that can only go from true to false. CanRecordCoverage
 * consults that flag only when RequiresCompletionProof is set.
 */
using WELVORO.Core;
using WELVORO.Data;
using System.Text.Json;

namespace WELVORO.Massive
{
    public sealed partial class MassiveDataService : IDisposable
    {
        private sealed partial record ReceiptBinding;

        private sealed record FilteredSourceCatalog(MassiveFilteredSourceReceipt Receipt,
            Dictionary<string, ReceiptBinding> Symbols, HashSet<string> RefreshSymbols);

        private readonly partial record struct DayDownloadProgress(int CompletedDays, int TotalDays,
            DateTime CurrentDayUtc, long SymbolBarsDownloaded);

        private sealed class CoverageRecorder
        {
            private string ticker;
            /// <summary>
            /// Starts true and is only ever cleared, by DisableCoverage or by a proof read that
            /// lacks a valid field, so one failure persists across later calls.
            /// </summary>
            private bool coverageAllowed;

            public CoverageRecorder(string ticker)
            {
                this.ticker = ticker;
                coverageAllowed = true;
            }

            public bool RequiresCompletionProof { get; set; }

            /// <summary>
            /// When no proof is required, coverage is allowed even after proofs have failed.
            /// </summary>
            public bool CanRecordCoverage
                => !RequiresCompletionProof || coverageAllowed;

            public void DisableCoverage()
            {
                coverageAllowed = false;
            }

            public void ReadCompletionProof(JsonElement response, int resultCount, bool requireResults,
                int? maxResultCount)
            {
                // The ticker field may be absent, but if present it must be a string that matches
                // exactly, case-sensitively.
                bool hasTicker = response.TryGetProperty(Resources.Messages.Bw(), out var tickerElement);
                if (hasTicker
                    && (tickerElement.ValueKind != JsonValueKind.String
                        || !string.Equals(tickerElement.GetString(), ticker, StringComparison.Ordinal)))
                    throw new InvalidDataException(
                        Resources.Messages.jd() + ticker + Resources.Messages.ah());

                bool hasResultCount = response.TryGetProperty(Resources.Messages.gd(), out var resultCountElement);
                if (hasResultCount
                    && (resultCountElement.ValueKind != JsonValueKind.Number
                        || !resultCountElement.TryGetInt32(out int reportedCount)
                        || reportedCount != resultCount))
                    throw new InvalidDataException(
                        Resources.Messages.jE() + ticker + Resources.Messages.ah());

                // An empty result is rejected only when the caller demands results; otherwise zero
                // passes these checks.
                if (requireResults && resultCount == 0)
                    throw new InvalidDataException(
                        Resources.Messages.jE() + ticker + Resources.Messages.ah());

                // This field, if present, must be JSON false; true, null or any other kind throws.
                if (response.TryGetProperty(Resources.Messages.je(), out var flagElement)
                    && flagElement.ValueKind != JsonValueKind.False)
                    throw new InvalidDataException(
                        Resources.Messages.jF() + ticker + Resources.Messages.ah());

                bool hasStatus = response.TryGetProperty(Resources.Messages.Gz(), out var statusElement);
                bool statusOk = hasStatus
                    && statusElement.ValueKind == JsonValueKind.String
                    && string.Equals(
                        statusElement.GetString(),
                        Resources.Messages.gA(),
                        StringComparison.OrdinalIgnoreCase);

                bool hasCount = response.TryGetProperty(Resources.Messages.jf(), out var countElement);
                int count = -1;
                // For example, resultCount 10 with count 12 is valid, but count 9 or 50000 is not;
                // if the field is absent or not a number, count stays -1.
                bool countValid = hasCount
                    && countElement.ValueKind == JsonValueKind.Number
                    && countElement.TryGetInt32(out count)
                    && count >= resultCount
                    && count < 50000;

                // With a limit, mismatches that would only fail the proof now throw; e.g. limit
                // 20, resultCount 10 and count 25 throws, while a missing count or status still
                // just fails the proof.
                if (maxResultCount.HasValue)
                {
                    int limit = maxResultCount.GetValueOrDefault();

                    if (count >= 50000)
                        throw new InvalidDataException(
                            Resources.Messages.jG() + ticker + Resources.Messages.ah());

                    if (resultCount > limit)
                        throw new InvalidDataException(
                            Resources.Messages.jg() + ticker + Resources.Messages.ah());

                    if (hasCount && (!countValid || count > limit))
                        throw new InvalidDataException(
                            Resources.Messages.jg() + ticker + Resources.Messages.ah());

                    if (hasStatus && !statusOk)
                        throw new InvalidDataException(
                            Resources.Messages.jg() + ticker + Resources.Messages.ah());
                }

                // Every operand is evaluated, and each one must be true for coverage to stay
                // allowed.
                coverageAllowed &= hasTicker & hasResultCount & statusOk & countValid;
            }
        }
    }
}
