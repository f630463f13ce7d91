/*
 * Checks one trading day of one data type against the remote ticks API and produces a
 * reconciliation report. Each symbol's windows are sorted into four cases: windows with stored
 * rows, windows marked provider-unavailable, windows listed in the caller's skip ranges, and
 * windows that need a single-record probe request. Empty probe responses are written as JSON proof
 * files named by their SHA-256. A trade probe that returns a row is recorded as a probe result.
 * The outcome of every window lands in the shared dictionaries and lists passed to the returned
 * ReconciliationReport.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using WELVORO.Data.Loading;
using Resources;
using Archive;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Either returns a report or throws. Malformed input, inconsistent ids, rows inside
    /// unavailable windows or unexpected probe answers all abort the whole session, so a partial
    /// report is never returned.
    /// </summary>
    private async Task<ReconciliationReport> ExportSessionAsync(
        string typeName,
        DateTime day,
        IReadOnlyDictionary<string, ArchiveSlice[]> windowsBySymbol,
        IReadOnlyDictionary<string, long> nativeIds,
        string sessionId,
        string outputRoot,
        CancellationToken cancellationToken,
        IReadOnlyList<SecurityDateRange>? skipRanges,
        LoadOptions? options)
    {
        // Only the trades and quotes types are accepted, and day must be exactly UTC midnight. A
        // Local or Unspecified kind, or any nonzero time of day, is rejected before any request is
        // made.
        bool supportedType = typeName == ArchiveLayout.TradesDataType() || typeName == ArchiveLayout.QuotesDataType();
        if (!supportedType || day.Kind != DateTimeKind.Utc || day.TimeOfDay != TimeSpan.Zero)
        {
            throw new ArgumentException(ArchiveLayout.InvalidSessionExportArguments());
        }

        Dictionary<string, string> proofHashes = new(StringComparer.Ordinal);
        List<ProbeRecord> probes = new();
        List<object> gaps = new();
        // Exactly one of these maps is built per call, depending on type. The other stays null,
        // and the null-conditional Add calls below then do nothing. Each map is pre-seeded with
        // every symbol, so the indexers below never miss a key.
        Dictionary<string, List<MassiveQuoteArchive.SelectionWindow>>? quoteWindows = typeName == ArchiveLayout.QuotesDataType()
            ? windowsBySymbol.Keys.ToDictionary(static symbol => symbol, static _ => new List<MassiveQuoteArchive.SelectionWindow>(), StringComparer.Ordinal)
            : null;
        Dictionary<string, List<CompactTradeArchive.SelectionWindow>>? unavailableTradeWindows = typeName == ArchiveLayout.TradesDataType()
            ? windowsBySymbol.Keys.ToDictionary(static symbol => symbol, static _ => new List<CompactTradeArchive.SelectionWindow>(), StringComparer.Ordinal)
            : null;
        Dictionary<string, List<CompactTradeArchive.SelectionWindow>>? emptyTradeWindows = typeName == ArchiveLayout.TradesDataType()
            ? windowsBySymbol.Keys.ToDictionary(static symbol => symbol, static _ => new List<CompactTradeArchive.SelectionWindow>(), StringComparer.Ordinal)
            : null;
        int requestCount = 0;
        int skippedCount = 0;

        // Ordinal ordering makes the request sequence and the order of gaps and probes independent
        // of the input dictionary's enumeration order.
        foreach ((string symbol, ArchiveSlice[] windows) in windowsBySymbol.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // With several windows, a nonzero native id must agree with at least one window having
            // HasRows. For example, two windows both without rows and a native id of 5 gives true
            // != false and throws. A single window is not checked this way, because its row state
            // comes from the id itself.
            if (!nativeIds.TryGetValue(symbol, out long nativeId) ||
                nativeId < 0 ||
                (windows.Length > 1 && (nativeId != 0) != windows.Any(static window => window.HasRows)))
            {
                throw new InvalidDataException($"Massive transport could not resolve native store id for entity '{symbol}'.");
            }

            for (int index = 0; index < windows.Length; index++)
            {
                ArchiveSlice window = windows[index];
                // Null options means no window is treated as provider-unavailable.
                MassiveProviderUnavailableInterval? unavailable = options?.FindInterval(symbol, typeName, window.From, window.To);

                // For a single window, the native id alone decides: nonzero means rows exist. For
                // several windows, the per-window HasRows flag decides.
                bool hasRows = windows.Length == 1 ? nativeId != 0 : window.HasRows;
                if (hasRows)
                {
                    if (unavailable is not null)
                    {
                        throw new InvalidDataException(string.Concat(
                            ArchiveLayout.UnavailableWindowHasRowsPrefix(),
                            symbol,
                            ArchiveLayout.FieldSeparator(),
                            typeName,
                            ArchiveLayout.DayLabel(),
                            day.ToString(ArchiveLayout.DayFormat()),
                            ArchiveLayout.FieldSeparator(),
                            ArchiveLayout.WindowLabel(),
                            window.From.ToString(ArchiveLayout.TimestampFormat()),
                            ArchiveLayout.RangeSeparator(),
                            window.To.ToString(ArchiveLayout.TimestampFormat()),
                            ArchiveLayout.NativeIdLabel(),
                            nativeId.ToString(ArchiveLayout.NativeIdFormat()),
                            ArchiveLayout.UnavailableWindowHasRowsSuffix(),
                            ArchiveLayout.PublicationBlockedSuffix()));
                    }

                    // Rows already stored need no request. Only quote sessions record such windows
                    // as selected.
                    quoteWindows?[symbol].Add(new MassiveQuoteArchive.SelectionWindow(window.From, window.To));
                    continue;
                }

                // An unavailable window without rows becomes a gap entry carrying the provider's
                // reason. It is not probed and is not added to the quote or empty-trade
                // selections.
                if (unavailable is not null)
                {
                    gaps.Add(new
                    {
                        Symbol = symbol,
                        SecurityIdentity = window.SecurityIdentity,
                        From = window.From,
                        To = window.To,
                        Reason = unavailable.Reason
                    });
                    unavailableTradeWindows?[symbol].Add(new CompactTradeArchive.SelectionWindow(window.From, window.To, window.SecurityIdentity));
                    continue;
                }

                // A skip range only matches on exact equality of symbol, security identity, start
                // and end. An overlapping but unequal range does not match, and the window is
                // probed.
                if (skipRanges is not null &&
                    skipRanges.Any(range => range.Symbol == symbol &&
                                            range.SecurityIdentity == window.SecurityIdentity &&
                                            range.FromUtc == window.From &&
                                            range.ToUtc == window.To))
                {
                    skippedCount++;
                    quoteWindows?[symbol].Add(new MassiveQuoteArchive.SelectionWindow(window.From, window.To));
                    emptyTradeWindows?[symbol].Add(new CompactTradeArchive.SelectionWindow(window.From, window.To, window.SecurityIdentity));
                    continue;
                }

                // Invariant formatting keeps the nanosecond bounds culture-independent in the
                // label and in the proof payload.
                string fromNanos = window.FromNs.ToString(CultureInfo.InvariantCulture);
                string toNanos = window.ToNs.ToString(CultureInfo.InvariantCulture);
                string requestPath = string.Concat(
                    ArchiveLayout.ApiTicksPrefix(),
                    typeName == ArchiveLayout.QuotesDataType() ? ArchiveLayout.QuotesPathSegment() : ArchiveLayout.TradesPathSegment(),
                    ArchiveLayout.PathSeparator(),
                    Uri.EscapeDataString(symbol));
                Dictionary<string, string> query = BuildQueryParameters(window.From, window.To);
                // Overrides whatever limit BuildQueryParameters set, so at most one record is
                // requested per window.
                query[ArchiveLayout.LimitParameter()] = ArchiveLayout.SingleRecordLimit();
                requestCount++;

                using ApiClient.RequestResult response = await this.RestClient.ExecuteAsync(requestPath, query, cancellationToken).ConfigureAwait(false);
                JsonElement root = response.Document.RootElement;
                string label = string.Concat(
                    symbol,
                    ArchiveLayout.FieldSeparator(),
                    typeName,
                    ArchiveLayout.ProbeDayLabel(),
                    day.ToString(ArchiveLayout.DayFormat()),
                    ArchiveLayout.ProbeWindowLabel(),
                    window.From.ToString(ArchiveLayout.TimestampFormat()),
                    ArchiveLayout.ProbeRangeSeparator(),
                    window.To.ToString(ArchiveLayout.TimestampFormat()),
                    ArchiveLayout.ProbeNanosLabel(),
                    fromNanos,
                    ArchiveLayout.ProbeNanosSeparator(),
                    toNanos);

                // A missing results property, a non-array value, or more than one element is
                // treated as malformed, consistent with the single-record limit.
                if (!root.TryGetProperty(ArchiveLayout.ResultsProperty(), out JsonElement results) ||
                    results.ValueKind != JsonValueKind.Array ||
                    results.GetArrayLength() > 1)
                {
                    throw new InvalidDataException(string.Concat(ArchiveLayout.MalformedProbePrefix(), label, ArchiveLayout.QuotedSuffix()));
                }

                if (results.GetArrayLength() != 0)
                {
                    // Any quote row returned for a window without stored rows aborts the session.
                    if (typeName == ArchiveLayout.QuotesDataType())
                    {
                        throw new InvalidDataException(string.Concat(ArchiveLayout.QuoteProbeReturnedRowsPrefix(), label, ArchiveLayout.QuoteProbeReturnedRowsSuffix()));
                    }

                    long? timestamp = GetOptionalLong(results[0], ArchiveLayout.TimestampProperty());
                    // The trade's timestamp must fall in the half-open range [FromNs, ToNs). A
                    // missing timestamp or one equal to ToNs fails.
                    if (!timestamp.HasValue || timestamp.Value < window.FromNs || timestamp.Value >= window.ToNs)
                    {
                        throw new InvalidDataException(string.Concat(ArchiveLayout.TradeProbeTimestampPrefix(), label, ArchiveLayout.TradeProbeTimestampSuffix()));
                    }

                    // A returned trade is only accepted when the symbol's native id is 0. With a
                    // nonzero id, this window lacked rows while another window had them, and the
                    // row is treated as a conflict.
                    if (nativeId != 0)
                    {
                        throw new InvalidDataException(string.Concat(ArchiveLayout.TradeProbeConflictPrefix(), label, ArchiveLayout.TradeProbeConflictSuffix()));
                    }

                    // Hashes the raw response text. This window is not added to any selection
                    // list.
                    probes.Add(new ProbeRecord(
                        symbol,
                        window.From,
                        window.To,
                        window.SecurityIdentity,
                        MassiveQuoteArchive.ComputeSha256Hex(Encoding.UTF8.GetBytes(root.GetRawText()))));
                    continue;
                }

                // Even an empty result set is rejected if ReadStringValue finds a string value on
                // the root.
                if (ApiClient.ReadStringValue(root) is not null)
                {
                    throw new InvalidDataException(string.Concat(ArchiveLayout.ProbeHasContinuationPrefix(), label, ArchiveLayout.ProbeHasContinuationSuffix()));
                }

                // CapturedAtUtc is part of the payload, so the bytes, and therefore the hash and
                // file name, differ between runs for the same window.
                byte[] proof = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    SchemaVersion = 1,
                    Provider = ArchiveLayout.ProviderName(),
                    Kind = ArchiveLayout.ProofKind(),
                    SessionId = sessionId,
                    Type = typeName,
                    Day = day,
                    Symbol = symbol,
                    SecurityIdentity = window.SecurityIdentity,
                    Disposition = ArchiveLayout.ProofDisposition(),
                    From = window.From,
                    To = window.To,
                    Request = new
                    {
                        Path = requestPath,
                        FromNs = fromNanos,
                        ToNs = toNanos,
                        SortKey = ArchiveLayout.ProbeSortKey(),
                        SortDirection = ArchiveLayout.ProbeSortDirection(),
                        Limit = 1
                    },
                    Response = new
                    {
                        ResultCount = 0,
                        Status = ArchiveLayout.EmptyResponseStatus(),
                        Sha256 = MassiveQuoteArchive.ComputeSha256Hex(Encoding.UTF8.GetBytes(root.GetRawText()))
                    },
                    CapturedAtUtc = DateTime.UtcNow
                }, jsonOptions);

                // The proof's own hash names the file, so each proof file is content-addressed
                // under proofs/type.
                string proofSha256 = MassiveQuoteArchive.ComputeSha256Hex(proof);
                string proofPath = this.ResolveSafePath(Path.Combine(
                    outputRoot,
                    ArchiveLayout.ProofsFolder(),
                    typeName,
                    string.Concat(
                        day.ToString(ArchiveLayout.DayFormat(), CultureInfo.InvariantCulture),
                        ArchiveLayout.FileNameSeparator(),
                        proofSha256,
                        ArchiveLayout.JsonExtension())));
                await WriteBytesAsync(proofPath, proof, cancellationToken).ConfigureAwait(false);

                // Dictionary.Add throws if the same relative path was already recorded in this
                // session.
                proofHashes.Add(this.ToRelativeArchivePath(proofPath), proofSha256);
                // An empty, proven window counts as selected for quotes and as an empty window for
                // trades, the same as a skipped window.
                quoteWindows?[symbol].Add(new MassiveQuoteArchive.SelectionWindow(window.From, window.To));
                emptyTradeWindows?[symbol].Add(new CompactTradeArchive.SelectionWindow(window.From, window.To, window.SecurityIdentity));
            }
        }

        // The counts cover requests actually sent and windows matched by skip ranges. Windows with
        // stored rows and unavailable windows count toward neither.
        return new ReconciliationReport(
            proofHashes,
            probes,
            requestCount,
            skippedCount,
            gaps,
            quoteWindows,
            unavailableTradeWindows,
            emptyTradeWindows);
    }
}
