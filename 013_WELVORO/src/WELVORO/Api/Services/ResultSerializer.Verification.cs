/*
 * Checks that a stored backtest run and its order quotes hold together, and throws
 * InvalidDataException at the first check that fails. VerifyBacktestRun opens the SQLite file,
 * checks one scalar query against an expected value, runs the integrity and name checks, and reads
 * the stored result. It then passes the same open connection to the ledger, backtest, bar,
 * indicator and run-row verifiers in that order. ValidateExecutionQuote applies timing rules to
 * one order's quote. VerifyResultHeader, AssertSameItems and VerifyDatabaseRows each check one
 * kind of stored data, and none of these methods shares state beyond the connection passed in.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WELVORO.Api.Services
{
    public sealed partial class ResultSerializer
    {
        /// <summary>
        /// Requires a non-negative quote ordinal and a non-blank ordinal basis, then branches on
        /// the phase policy. Each failure throws InvalidDataException.
        /// </summary>
        internal static void ValidateExecutionQuote(BacktestOrderDto order)
        {
            ExecutionQuoteAudit quote = order.ExecutionQuote ?? throw new InvalidDataException(Resources.ProviderCatalog.BGp());

            long? ordinal = quote.QuoteOrdinal;
            if (!ordinal.HasValue || ordinal.GetValueOrDefault() < 0 || string.IsNullOrWhiteSpace(quote.QuoteOrdinalBasis))
            {
                throw new InvalidDataException(Resources.ProviderCatalog.BGQ());
            }

            // Under this policy the quote must have no event time, no event nanoseconds and zero
            // age, and its quote time must equal the fill time. The order type must be one of four
            // catalog types, and one of those types also needs one of two tags.
            if (quote.PhasePolicy == Resources.ProviderCatalog.BGq())
            {
                if (quote.EventTimeUtc.HasValue
                    || quote.EventTimestampNanoseconds.HasValue
                    || quote.QuoteAgeSeconds != decimal.Zero
                    || quote.QuoteTimeUtc != order.FilledTime)
                {
                    throw new InvalidDataException(Resources.ProviderCatalog.BGS());
                }

                if (order.Type == Resources.ProviderCatalog.aqY()
                    && order.Tag != Resources.ProviderCatalog.BGR()
                    && order.Tag != Resources.ProviderCatalog.BGr())
                {
                    throw new InvalidDataException(Resources.ProviderCatalog.BGS());
                }

                string type = order.Type;
                if (type != Resources.ProviderCatalog.aqY()
                    && type != Resources.ProviderCatalog.aqy()
                    && type != Resources.ProviderCatalog.aqZ()
                    && type != Resources.ProviderCatalog.aqz())
                {
                    throw new InvalidDataException(Resources.ProviderCatalog.BGS());
                }

                return;
            }

            // On every other policy the order must be of one catalog type and carry a positive
            // event timestamp in nanoseconds. The UTC DateTime of that timestamp must equal the
            // event, fill and submit times. Dividing by 100 turns nanoseconds into 100 ns ticks,
            // so 1,500,000,250 ns becomes 15,000,002 ticks and integer division drops the last 50
            // ns.
            if (order.Type != Resources.ProviderCatalog.aqY()
                || quote.EventTimestampNanoseconds is not long eventNanoseconds
                || eventNanoseconds <= 0L
                || quote.EventTimeUtc is not DateTime eventTime
                || eventTime.Kind != DateTimeKind.Utc
                || quote.EventTimeUtc != order.FilledTime
                || order.SubmittedTime != quote.EventTimeUtc
                || DateTime.UnixEpoch.AddTicks(eventNanoseconds / 100L) != quote.EventTimeUtc)
            {
                throw new InvalidDataException(Resources.ProviderCatalog.BGt());
            }

            string phasePolicy = quote.PhasePolicy;
            // Only two phase policies are accepted on this branch; any other value throws.
            if (phasePolicy != Resources.ProviderCatalog.BGs() && phasePolicy != Resources.ProviderCatalog.BGT())
            {
                throw new InvalidDataException(Resources.ProviderCatalog.BGt());
            }

            // The source timestamp may never come after the event. Under the first of the two
            // policies it must come strictly before the event, and under the other it may equal
            // it.
            if (quote.SourceTimestampNanoseconds > eventNanoseconds
                || (quote.PhasePolicy == Resources.ProviderCatalog.BGs() && quote.SourceTimestampNanoseconds >= eventNanoseconds))
            {
                throw new InvalidDataException(Resources.ProviderCatalog.BGt());
            }

            // Quote age must equal the nanosecond gap expressed in seconds. For example, source
            // 1,000,000,000 and event 3,500,000,000 give 2.5. The subtraction is done on long
            // values before decimal division, so the comparison is exact.
            if (quote.QuoteAgeSeconds != (decimal)(eventNanoseconds - quote.SourceTimestampNanoseconds) / 1000000000m)
            {
                throw new InvalidDataException(Resources.ProviderCatalog.BGt());
            }
        }

        /// <summary>
        /// Every step below throws on failure, so returning normally means all checks passed. The
        /// expected result and the two counts are optional and only add checks when they are
        /// supplied.
        /// </summary>
        private static void VerifyBacktestRun(string databasePath, string jobId, string requestKey, BacktestResultResponse? expectedResult, int? expectedTradeCount = null, int? expectedOrderCount = null)
        {
            using (SqliteConnection connection = global::WalkForwardAudit.SqliteSchemaChecker.OpenConnection(databasePath))
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = Resources.ProviderCatalog.aFv();
                    // The scalar is converted to a string and compared ordinally, so any other
                    // value, including a different case, fails with the job id in the message.
                    if (!string.Equals(Convert.ToString(command.ExecuteScalar()), Resources.ProviderCatalog.aFW(), StringComparison.Ordinal))
                    {
                        throw new InvalidDataException(Resources.ProviderCatalog.Gb() + jobId + Resources.ProviderCatalog.BGu());
                    }
                }

                VerifyIntegrity(connection);
                VerifyNamesExist(connection, new string[]
                {
                    Resources.ProviderCatalog.BGV(),
                    Resources.ProviderCatalog.BGv(),
                    Resources.ProviderCatalog.BGW(),
                    Resources.ProviderCatalog.BGw(),
                    Resources.ProviderCatalog.BGX(),
                    Resources.ProviderCatalog.BGx(),
                    Resources.ProviderCatalog.BGY()
                });

                // The stored result must deserialize to a non-null value whose id is this job's id
                // and whose status is Completed before any further comparison runs.
                BacktestResultResponse result = ReadStoredValue<BacktestResultResponse>(connection, Resources.ProviderCatalog.Gc())
                    ?? throw new InvalidDataException(Resources.ProviderCatalog.Gb() + jobId + Resources.ProviderCatalog.BGy());

                if (!string.Equals(result.Id, jobId, StringComparison.Ordinal)
                    || !string.Equals(result.Status, BacktestJobStatus.Completed.ToString(), StringComparison.Ordinal))
                {
                    throw new InvalidDataException(Resources.ProviderCatalog.Gb() + jobId + Resources.ProviderCatalog.BGZ());
                }

                // The comparison is skipped when no expected result is given, but the ledger check
                // below still receives the value either way.
                if (expectedResult != null)
                {
                    VerifyResultMatches(result, expectedResult);
                }

                VerifyStoredLedger(connection, jobId, expectedResult, expectedTradeCount, expectedOrderCount);
                VerifyStoredBacktest(connection, requestKey, result.RunManifest.Request);

                // Instruments come from resolving the request saved inside the stored result, so
                // bars and indicators are checked against what the run itself recorded.
                List<BacktestInstrumentRequest> instruments = IndexUniverseStore.ResolveRequest(result.RunManifest.Request).Instruments;
                LoadBarsForInstruments(connection, jobId, (IReadOnlyList<BacktestInstrumentRequest>)instruments);
                LoadIndicatorSeries(connection, jobId, (IReadOnlyList<BacktestInstrumentRequest>)instruments);
                VerifyRunRows(connection, jobId);
            }
        }

        /// <summary>
        /// Requires the catalog ledger contract, non-negative trade and order counts, and trade and
        /// order lists in the inner header that are present but empty; a null list fails like a
        /// non-empty one.
        /// </summary>
        private static void VerifyResultHeader(BacktestResultHeaderResponse header)
        {
            if (!string.Equals(header.LedgerContract, Resources.ProviderCatalog.BgA(), StringComparison.Ordinal)
                || header.TradeCount < 0
                || header.OrderCount < 0)
            {
                throw new InvalidDataException(Resources.ProviderCatalog.Bga());
            }

            List<TradeDto>? trades = header.Header.Trades;
            if (trades == null || trades.Count != 0)
            {
                throw new InvalidDataException(Resources.ProviderCatalog.Bga());
            }

            List<BacktestOrderDto>? orders = header.Header.Orders;
            if (orders == null || orders.Count != 0)
            {
                throw new InvalidDataException(Resources.ProviderCatalog.Bga());
            }
        }

        /// <summary>
        /// The series must be non-empty, contain no item the probe marks invalid, and span exactly
        /// expectedMin to expectedMax by the probe's keys. With a null expected list the check ends
        /// there; otherwise the counts must match and AreEquivalent must accept both lists. Both
        /// failures produce the same message naming the job and series.
        /// </summary>
        private static void AssertSameItems<T>(string jobId, string seriesName, IReadOnlyList<T> actual, IReadOnlyList<T> expected, Func<T, DateTime> timeSelector, long expectedMin, long expectedMax)
        {
            SequenceProbe<T> probe = new SequenceProbe<T>();
            probe.TimeSelector = timeSelector;

            if (actual.Count == 0
                || actual.Any(probe.IsInvalid)
                || actual.Min(probe.MinKey) != expectedMin
                || actual.Max(probe.MaxKey) != expectedMax)
            {
                throw new InvalidDataException(Resources.ProviderCatalog.Gb() + jobId + Resources.ProviderCatalog.adM() + seriesName + Resources.ProviderCatalog.Bgf());
            }

            if (expected == null)
            {
                return;
            }

            if (actual.Count != expected.Count || !AreEquivalent(actual.ToList(), expected.ToList()))
            {
                throw new InvalidDataException(Resources.ProviderCatalog.Gb() + jobId + Resources.ProviderCatalog.adM() + seriesName + Resources.ProviderCatalog.Bgf());
            }
        }

        /// <summary>
        /// When the probe query yields null, nothing else is checked and the method returns.
        /// </summary>
        private static void VerifyDatabaseRows(SqliteConnection connection)
        {
            using (SqliteCommand probeCommand = connection.CreateCommand())
            {
                probeCommand.CommandText = Resources.ProviderCatalog.Bgj();
                if (probeCommand.ExecuteScalar() == null)
                {
                    return;
                }
            }

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = Resources.ProviderCatalog.BgK();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // The first row needs non-blank text in columns 0 and 1 and a positive column
                    // 2. Column 3 is then handed to ValidateStoredPayload.
                    if (!reader.Read()
                        || string.IsNullOrWhiteSpace(reader.GetString(0))
                        || string.IsNullOrWhiteSpace(reader.GetString(1))
                        || reader.GetInt64(2) <= 0L)
                    {
                        throw new InvalidDataException(Resources.ProviderCatalog.Bgk());
                    }

                    ValidateStoredPayload(reader.GetString(3));

                    // A second row throws with its own message, so exactly one row is accepted.
                    if (reader.Read())
                    {
                        throw new InvalidDataException(Resources.ProviderCatalog.BgL());
                    }
                }
            }
        }
    }
}
